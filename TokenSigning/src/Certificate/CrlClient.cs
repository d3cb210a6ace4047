using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace TokenSigning.Certificate
{
    /// <summary>
    /// Looks a certificate up in its issuer's CRL. The CRL counts only when its signature verifies
    /// under the issuer's key, and an entry counts only when its revocation date is not after the
    /// time checked.
    /// </summary>
    public class CrlClient
    {
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);

        /// <summary>
        /// Downloads the CRL from crlUrl, or, when it is empty, from the first URL of the
        /// certificate's CRL distribution points. No URL, or a failed download, gives UNKNOWN.
        /// </summary>
        public CRLCertStatus CheckCRL(X509Certificate2 cert, X509Certificate2 issuer, string timeCheck, string crlUrl)
        {
            string url = string.IsNullOrEmpty(crlUrl) ? GetCrlDistributionPointUrl(cert) : crlUrl;
            if (string.IsNullOrEmpty(url))
            {
                _LOG.Error("No CRL url found in certificate");
                return CRLCertStatus.UNKNOWN;
            }

            byte[] crl = null;
            try
            {
                WebClient client = new WebClient();
                crl = client.DownloadData(new Uri(url));
            }
            catch (Exception ex)
            {
                _LOG.Error("Can not download CRL from: " + url + ". " + ex.Message);
                return CRLCertStatus.UNKNOWN;
            }

            return CheckCRL(cert, issuer, timeCheck, crl);
        }

        public CRLCertStatus CheckCRL(X509Certificate2 cert, X509Certificate2 issuer, string timeCheck, byte[] crl)
        {
            var parser = new X509CertificateParser();
            var certX509 = parser.ReadCertificate(cert.RawData);
            var issuerX509 = parser.ReadCertificate(issuer.RawData);
            X509Crl x509Crl = new X509CrlParser().ReadCrl(crl);

            if (x509Crl == null || !x509Crl.IsSignatureValid(issuerX509.GetPublicKey()))
            {
                _LOG.Error("CRL signature is not from the issuer: " + issuer.Subject);
                return CRLCertStatus.UNKNOWN;
            }

            X509CrlEntry entry = x509Crl.GetRevokedCertificate(certX509.SerialNumber);
            if (entry != null && entry.RevocationDate <= CertificateValidator.ConvertStringToDate(timeCheck).ToUniversalTime())
            {
                return CRLCertStatus.REVOKED;
            }

            return CRLCertStatus.UNREVOKED;
        }

        private static string GetCrlDistributionPointUrl(X509Certificate2 cert)
        {
            var value = new X509CertificateParser().ReadCertificate(cert.RawData)
                .GetExtensionParsedValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
            {
                return null;
            }

            foreach (DistributionPoint point in CrlDistPoint.GetInstance(value).GetDistributionPoints())
            {
                if (point.DistributionPointName == null || point.DistributionPointName.Type != DistributionPointName.FullName)
                {
                    continue;
                }

                foreach (GeneralName name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
                {
                    if (name.TagNo == GeneralName.UniformResourceIdentifier)
                    {
                        return DerIA5String.GetInstance(name.Name).GetString();
                    }
                }
            }

            return null;
        }
    }
}
