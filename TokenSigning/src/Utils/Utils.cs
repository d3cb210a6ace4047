/*
 * Decides whether a certificate may be used. Its issuer is looked up, the issuer's thumbprint must
 * appear in a comma-separated allow list, and the certificate's status is then checked through
 * OCSP. checkCert turns each outcome into a TSSigReponse and reports NO_ERROR only for a good
 * status. The allow list is a shared static string that SetAllowCA replaces and that IsCaAllow
 * reads on every call. A hex-to-bytes helper sits alongside.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TokenSigning.Certificate;
using TokenSigning.Common;
using TokenSigning.Token;

namespace TokenSigning.Utils
{
    public class Utils
    {
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType);
        /// <summary>
        /// Comma-separated issuer thumbprints in hex. IsCaAllow lowercases both the list and the
        /// candidate thumbprint, so case does not matter, but it does not trim the entries.
        /// </summary>
        public static string CA_ALLOW_LIST = "a79e41380bab3ed7f5188d9a5209cefcb3ca6991,5c6d7fde961af9136d9700e928383d0359b0b802,b664b454986a3f746f2d90d25c17bb304da08d2a,64dab491c372cabb07ed6eaadb83f41ad04f4bd1,d86718b0a5d5fa8e4b56ee4fb0defcc98ffdfe5e,2dc7f885524dff2689bd38103560eae40f1ed8e8,37ab9cb097f4ae9b52c84474c8429ee2d8502fb1,b04678d19505b926170358bfcb5ff211863cb5cc";

        // check CA and cert
        public static TSSigReponse checkCert(X509Certificate2 cert)
        {
            // The code starts as UNDEFINED_ERROR, and every path except a GOOD status leaves it
            // there. Callers tell success from failure by the code and read the reason in data.
            TSSigReponse response = new TSSigReponse();
            response.code = (int)ErrorConstants.ErrorCode.UNDEFINED_ERROR;
            try
            {
                _LOG.Info("check cerrt....");
                response.code = (int)ErrorConstants.ErrorCode.UNDEFINED_ERROR;

                var certificateValidator = new CertificateValidator();
                X509Certificate2 issuerCert = certificateValidator.GetIssuerCert(cert);
                if (issuerCert == null)
                {
                    response.data = "Can not check CA certificate. CA Name = " + cert.Issuer;
                    response.code = (int)ErrorConstants.ErrorCode.UNDEFINED_ERROR;
                    return response;

                }
                // The allow list is checked against the issuer's thumbprint, not the certificate's
                // own.
                if (!IsCaAllow(issuerCert))
                {
                    response.data = "Certificate issued by this CA cannot be used. CA Name = " + cert.Issuer;
                    response.code = (int)ErrorConstants.ErrorCode.UNDEFINED_ERROR;
                    return response;
                }
                CERTIFICATE_STATUS certStatus = certificateValidator.ValidateCertificate(cert, null, null, null, VALIDATE_CERT_OPTION.USE_OCSP);
                _LOG.Info(String.Format("certStatus={0}", certStatus));
                if (certStatus == CERTIFICATE_STATUS.GOOD)
                {
                    response.code = (int)ErrorConstants.ErrorCode.NO_ERROR;
                    return response;
                }
                else if (certStatus == CERTIFICATE_STATUS.EXPIRED)
                {
                    // Expired, not-yet-valid, revoked and other statuses only set data and then
                    // fall through to the final return.
                    response.data = "The certificate is expired";
                }
                else if (certStatus == CERTIFICATE_STATUS.NOT_YET_VALID)
                {
                    response.data = "The certificate is not yet valid";

                }
                else if (certStatus == CERTIFICATE_STATUS.REVOKED)
                {
                    response.data = "The certificate is revoked";

                }
                else
                {
                    response.data = "Can not check certificate status";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the issuer lookup or the OCSP check, is
                // reported in data together with the subject rather than thrown.
                response.data = "Can not check cert = " + cert.Subject + " .ex: " + ex.Message;

                response.code = (int)ErrorConstants.ErrorCode.UNDEFINED_ERROR;
                return response;
            }
            return response;
        }

        public static void SetAllowCA(string allowCAStr)
        {
            CA_ALLOW_LIST = allowCAStr;
        }

        public static Boolean IsCaAllow(X509Certificate2 x509Cert)
        {
            try
            {
                String[] allowHash = CA_ALLOW_LIST.ToLower().Split(',');
                if (allowHash.Length > 0 && allowHash.Contains(x509Cert.Thumbprint.ToLower()))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // A null list or a null thumbprint raises an exception above, and that case counts
                // as not allowed.
                return false;
            }
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Parses two hex characters per byte, starting at each even index, so "0aff" gives
            // {0x0A, 0xFF}. An odd length makes the last Substring throw, and non-hex characters
            // make Convert.ToByte throw a FormatException.
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }        

    }
}
