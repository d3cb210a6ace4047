using System;
using System.IO;
using System.Net;
using System.Reflection;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;

namespace TokenSigning.Certificate
{
    /// <summary>
    /// Asks the issuer's OCSP responder about one certificate. The answer counts only when it is
    /// signed by the issuer, or by a responder certificate the issuer gave OCSP signing.
    /// </summary>
    public class OcspClient
    {
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);

        public static OcspReq GenerateOcspRequest(X509Certificate issuer, BigInteger serial)
        {
            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.DigestSha1, issuer, serial));
            return generator.Generate();
        }

        public static byte[] PostData(string url, byte[] data, string contentType, string accept)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = accept;
            request.ContentLength = data.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (var memoryStream = new MemoryStream())
            {
                responseStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// A revocation counts only when it happened at or before timeCheck; a responder that
        /// did not answer successfully, an unverified signature or no answer for this
        /// certificate gives UNKNOWN.
        /// </summary>
        public static OcspCertStatus ProcessOcspResponse(X509Certificate cert, X509Certificate issuer, byte[] data, string timeCheck)
        {
            var ocspResp = new OcspResp(data);
            if (ocspResp.Status != OcspRespStatus.Successful)
            {
                _LOG.Error("OCSP response status: " + ocspResp.Status);
                return OcspCertStatus.UNKNOWN;
            }

            var basicResp = (BasicOcspResp)ocspResp.GetResponseObject();
            if (!IsSignedByIssuer(basicResp, issuer))
            {
                _LOG.Error("OCSP response is not signed for the issuer: " + issuer.SubjectDN);
                return OcspCertStatus.UNKNOWN;
            }

            foreach (SingleResp singleResp in basicResp.Responses)
            {
                CertificateID certId = singleResp.GetCertID();
                if (!certId.SerialNumber.Equals(cert.SerialNumber) || !certId.MatchesIssuer(issuer))
                {
                    continue;
                }

                object status = singleResp.GetCertStatus();
                if (status == CertificateStatus.Good)
                {
                    return OcspCertStatus.GOOD;
                }

                var revokedStatus = status as RevokedStatus;
                if (revokedStatus != null)
                {
                    return revokedStatus.RevocationTime <= CertificateValidator.ConvertStringToDate(timeCheck).ToUniversalTime()
                        ? OcspCertStatus.REVOKED
                        : OcspCertStatus.GOOD;
                }

                return OcspCertStatus.UNKNOWN;
            }

            _LOG.Error("OCSP response has no answer for serial " + cert.SerialNumber.ToString(16));
            return OcspCertStatus.UNKNOWN;
        }

        private static bool IsSignedByIssuer(BasicOcspResp basicResp, X509Certificate issuer)
        {
            if (basicResp.Verify(issuer.GetPublicKey()))
            {
                return true;
            }

            // A delegated responder sends its own certificate, issued by the same CA.
            foreach (X509Certificate responderCert in basicResp.GetCerts())
            {
                var extendedKeyUsage = responderCert.GetExtendedKeyUsage();
                if (extendedKeyUsage != null && extendedKeyUsage.Contains(KeyPurposeID.id_kp_OCSPSigning)
                    && responderCert.IsSignatureValid(issuer.GetPublicKey())
                    && basicResp.Verify(responderCert.GetPublicKey()))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
