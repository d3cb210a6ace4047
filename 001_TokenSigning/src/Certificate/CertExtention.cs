// SKELETON
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
namespace TokenSigning.Certificate
{
    public class CertExtention
    {
        public static List<string> GetAuthorityInformationAccessIssuerCertUrl(X509Certificate2 cert) { throw new NotImplementedException(); }
        public static List<string> GetAuthorityInformationAccessOcspUrl(X509Certificate2 cert) { throw new NotImplementedException(); }
        public static string GetAuthorityKeyIdentifier(X509Certificate2 cert) { throw new NotImplementedException(); }
        public static string GetSubjectKeyIdentifier(X509Certificate2 cert) { throw new NotImplementedException(); }
        public static bool IsSelfSigned(Org.BouncyCastle.X509.X509Certificate cert) { throw new NotImplementedException(); }
        public static bool isHasDocumentSigning(X509Certificate2 cert) { throw new NotImplementedException(); }
    }
    public class CrlClient
    {
        public CRLCertStatus CheckCRL(X509Certificate2 cert, X509Certificate2 issuer, string timeCheck, string crlUrl) { throw new NotImplementedException(); }
        public CRLCertStatus CheckCRL(X509Certificate2 cert, X509Certificate2 issuer, string timeCheck, byte[] crl) { throw new NotImplementedException(); }
    }
    public class OcspClient
    {
        public static Org.BouncyCastle.Ocsp.OcspReq GenerateOcspRequest(Org.BouncyCastle.X509.X509Certificate issuer, Org.BouncyCastle.Math.BigInteger serial) { throw new NotImplementedException(); }
        public static byte[] PostData(string url, byte[] data, string contentType, string accept) { throw new NotImplementedException(); }
        public static OcspCertStatus ProcessOcspResponse(Org.BouncyCastle.X509.X509Certificate cert, Org.BouncyCastle.X509.X509Certificate issuer, byte[] data, string timeCheck) { throw new NotImplementedException(); }
    }
}
