using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace TokenSigning.Certificate
{
    /// <summary>
    /// Reads the extensions CertificateValidator walks a chain with: the authority information
    /// access URLs, the key identifiers and the extended key usage.
    /// </summary>
    public class CertExtention
    {
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);
        // Extended key usage shown by Windows as "Document Signing".
        private const string OID_DOCUMENT_SIGNING = "1.3.6.1.4.1.311.10.3.12";

        public static List<string> GetAuthorityInformationAccessIssuerCertUrl(X509Certificate2 cert)
        {
            return GetAuthorityInformationAccessUrl(cert, AccessDescription.IdADCAIssuers);
        }

        public static List<string> GetAuthorityInformationAccessOcspUrl(X509Certificate2 cert)
        {
            return GetAuthorityInformationAccessUrl(cert, AccessDescription.IdADOcsp);
        }

        /// <summary>
        /// The URLs of the given access method, in the order of the extension; empty when the
        /// certificate has no authority information access.
        /// </summary>
        private static List<string> GetAuthorityInformationAccessUrl(X509Certificate2 cert, DerObjectIdentifier accessMethod)
        {
            List<string> urls = new List<string>();
            var value = ToBouncyCastle(cert).GetExtensionParsedValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
            {
                return urls;
            }

            foreach (AccessDescription description in AuthorityInformationAccess.GetInstance(value).GetAccessDescriptions())
            {
                if (description.AccessMethod.Equals(accessMethod)
                    && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    urls.Add(DerIA5String.GetInstance(description.AccessLocation.Name).GetString());
                }
            }

            return urls;
        }

        /// <summary>
        /// The key identifier as lower-case hex, e.g. "4e3b48365ce25f7d"; null when absent.
        /// </summary>
        public static string GetAuthorityKeyIdentifier(X509Certificate2 cert)
        {
            var value = ToBouncyCastle(cert).GetExtensionParsedValue(X509Extensions.AuthorityKeyIdentifier);
            if (value == null)
            {
                return null;
            }

            byte[] keyIdentifier = AuthorityKeyIdentifier.GetInstance(value).GetKeyIdentifier();
            return keyIdentifier == null ? null : Hex.ToHexString(keyIdentifier);
        }

        /// <summary>
        /// The key identifier as lower-case hex; null when absent or when there is no certificate
        /// (an issuer that could not be downloaded).
        /// </summary>
        public static string GetSubjectKeyIdentifier(X509Certificate2 cert)
        {
            if (cert == null)
            {
                return null;
            }

            var value = ToBouncyCastle(cert).GetExtensionParsedValue(X509Extensions.SubjectKeyIdentifier);
            if (value == null)
            {
                return null;
            }

            return Hex.ToHexString(SubjectKeyIdentifier.GetInstance(value).GetKeyIdentifier());
        }

        /// <summary>
        /// Compares the names only; the signature under the certificate's own key is checked
        /// separately where it matters (CertificateValidator.IsTrustedRoot).
        /// </summary>
        public static bool IsSelfSigned(Org.BouncyCastle.X509.X509Certificate cert)
        {
            return cert.SubjectDN.Equivalent(cert.IssuerDN);
        }

        public static bool isHasDocumentSigning(X509Certificate2 cert)
        {
            var extendedKeyUsage = ToBouncyCastle(cert).GetExtendedKeyUsage();
            if (extendedKeyUsage != null && extendedKeyUsage.Contains(new DerObjectIdentifier(OID_DOCUMENT_SIGNING)))
            {
                return true;
            }

            _LOG.Info("No document signing usage: " + cert.Subject);
            return false;
        }

        private static Org.BouncyCastle.X509.X509Certificate ToBouncyCastle(X509Certificate2 cert)
        {
            return new X509CertificateParser().ReadCertificate(cert.RawData);
        }
    }
}
