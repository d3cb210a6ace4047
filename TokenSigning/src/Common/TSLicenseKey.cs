/*
 * Validates a license key. CheckKey decodes Base64 into a CMS signed message, verifies its
 * signature against the certificates carried inside it, and reads the signed content as a JSON
 * TSLicenseKeyObject. It then checks the domain, the date window, and that a signer certificate
 * has the pinned thumbprint and serial. The first failed check sets an ErrorCode value and message
 * in the returned TSReponse; success returns LICENSE_KEY with an empty error. Only
 * CryptographicException is caught around the decoding and checks, so other exceptions reach the
 * caller.
 */
using System;
using WebSockets.Utils;
using WebSockets.Server;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Cryptography.Pkcs;
using Newtonsoft.Json;
using static TokenSigning.Common.ErrorConstants;

namespace TokenSigning.Common
{
    /// <summary>
    /// JSON payload of the key; Newtonsoft matches these property names to the JSON fields, so
    /// renaming one changes which field it reads.
    /// </summary>
    public class TSLicenseKeyObject {
        public string domain { get; set; }
        public string notAfer { get; set; }
        public string notBefore { get; set; }
    }

    public class TSLicenseKey
    {
        /// <summary>
        /// Identity the signing certificate must have; compared ignoring case in the signer loop,
        /// with both values required on the same certificate.
        /// </summary>
        private const string CERT_THUMPRINT = "96ba93bfda1a593efc2f4daeffc68b818c10ee37";
        private const string CERT_SERIAL = "5cd37c61";
        /// <summary>
        /// When notBefore and notAfer both equal this text after trimming, the date check is
        /// skipped and the key never expires.
        /// </summary>
        private const string TIME_FOREVER = "00:00:00";
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().ReflectedType);

        public TSLicenseKey() { }
        /// <summary>
        /// Keeps the text before the first space and reads it as month/day/year, so the time part
        /// is dropped and the result is midnight of that day; too few parts or non-numbers throw,
        /// and CheckKey does not catch that.
        /// </summary>
        private static DateTime ConverStringToDate(string source)
        {
            char[] delimiterChars = { ' ' };
            var dateTime = source.Split(delimiterChars)[0];
            char[] delimiterChars1 = { '/' };
            var splitDate = dateTime.Split(delimiterChars1);
            var month = int.Parse(splitDate[0]);
            var day = int.Parse(splitDate[1]);
            var year = int.Parse(splitDate[2]);
            return new DateTime(year, month, day);
        }
        public static TSReponse CheckKey(string key)
        {
            TSReponse reponse = new TSReponse();
            if (string.IsNullOrEmpty(key))
            {
                reponse.code = (int)ErrorCode.LICENSE_KEY_NOT_FOUND;
                reponse.error = "License key not found";
                _LOG.Error(reponse.error);
                return reponse;
            }

            /* Base64 to byte[] */
            byte[] cmsData;
            try
            {
                cmsData = Convert.FromBase64String(key);
            }
            catch (FormatException fx)
            {
                _LOG.Error(fx.Message);
                reponse.code = (int)ErrorCode.KEY_INVALID;
                reponse.error = "Key invalid";
                return reponse;
            }

            if (cmsData == null)
            {
                _LOG.Error("Verify cms. input is null");
                reponse.code = (int)ErrorCode.KEY_INVALID;
                reponse.error = "Can not decode key";
                _LOG.Error(reponse.error);
                return reponse;
            }
            SignedCms signedCms = new SignedCms();
            try
            {
                signedCms.Decode(cmsData);
                // True means only the signatures are checked against the embedded certificates,
                // with no chain or trust validation; a bad signature throws
                // CryptographicException, caught below. Which certificate signed is checked later
                // against the pinned values.
                signedCms.CheckSignature(new X509Certificate2Collection(signedCms.Certificates), true);

                /* Check integrity */
                byte[] content = signedCms.ContentInfo.Content;

                /* Convert to json object*/
                if (content == null)
                {
                    reponse.code = (int)ErrorCode.KEY_INVALID;
                    reponse.error = "Key invalid. Content null";
                    _LOG.Error(reponse.error);
                    return reponse;
                }

                TSLicenseKeyObject obj = JsonConvert.DeserializeObject<TSLicenseKeyObject>(Encoding.UTF8.GetString(content));

                if (obj == null)
                {
                    reponse.code = (int)ErrorCode.KEY_INVALID;
                    reponse.error = "Key invalid. Can not convert key";
                    _LOG.Error(reponse.error);
                    return reponse;
                }

                /* Check domain*/
                bool isCorrectDomain = true;
                // Without "*", domain is a comma list with no trimming. An item passes if it
                // equals domainConnect or domainWithoutHttp, or if it occurs in domainConnect and
                // the text after its last occurrence is empty or "/": a scheme, then the item,
                // then "/" passes, while the item followed by "/x" fails.
                if (!obj.domain.Equals("*"))
                {
                    isCorrectDomain = false;
                    string[] domains = obj.domain.Split(',');
                    foreach (string item in domains)
                    {
                        if (item.Equals(ConnectionDetails.domainConnect) || item.Equals(ConnectionDetails.domainWithoutHttp))
                        {
                            isCorrectDomain = true;
                            break;
                        }
                        else
                        {
                            if (ConnectionDetails.domainConnect.Contains(item))
                            {
                                int indexFound = ConnectionDetails.domainConnect.LastIndexOf(item);
                                string end = ConnectionDetails.domainConnect.Substring(indexFound + item.Length, ConnectionDetails.domainConnect.Length - indexFound - item.Length);
                                if (string.IsNullOrEmpty(end) || end.Equals("/"))
                                {
                                    isCorrectDomain = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (!isCorrectDomain)
                {
                    reponse.code = (int)ErrorCode.KEY_INVALID;
                    reponse.error = "Key invalid. Not found your domain in key";
                    _LOG.Error(reponse.error);
                    return reponse;
                }

                /* Check date*/
                if (!(obj.notAfer.Trim().Equals(TIME_FOREVER) && obj.notBefore.Trim().Equals(TIME_FOREVER)))
                {
                    DateTime notBefore = ConverStringToDate(obj.notBefore);
                    DateTime notAfer = ConverStringToDate(obj.notAfer);
                    if (notAfer < DateTime.Now)
                    {
                        reponse.code = (int)ErrorCode.LICENSE_EXPIRED;
                        reponse.error = "The license has expired";
                        _LOG.Error(reponse.error);
                        return reponse;
                    }
                    else if (notBefore > DateTime.Now)
                    {
                        reponse.code = (int)ErrorCode.LICENSE_NOT_YET_VALID;
                        reponse.error = "The license not yet valid";
                        _LOG.Error(reponse.error);
                        return reponse;
                    }
                }

                /* Check Certificate*/
                bool isCert = false;
                // Stops at the first signer whose certificate matches; isCert keeps the result of
                // the last signer checked, so any one match is enough.
                foreach (SignerInfo signer in signedCms.SignerInfos)
                {
                    X509Certificate2 cert = signer.Certificate;
                    isCert = cert != null && cert.Thumbprint.ToUpper().Equals(CERT_THUMPRINT.ToUpper()) && cert.SerialNumber.ToUpper().Equals(CERT_SERIAL.ToUpper());
                    if (isCert) break;
                }
                if (!isCert)
                {
                    reponse.code = (int)ErrorCode.KEY_INVALID;
                    reponse.error = "Key authen not valid";
                    _LOG.Error(reponse.error);
                    return reponse;
                }
                // Success: LICENSE_KEY with an empty error string.
                reponse.code = (int)ErrorCode.LICENSE_KEY;
                reponse.error = "";
                return reponse;
            }
            catch (CryptographicException cx)
            {
                _LOG.Error(cx.Message);
                reponse.code = (int)ErrorCode.KEY_INVALID;
                reponse.error = "Key invalid";
            }
            // Reached only after the CryptographicException handler.
            return reponse;
        }
    }
}
