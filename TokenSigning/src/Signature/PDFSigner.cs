/*
 * Signs a hash given as text with a certificate's RSA key and returns a CMS SignedData message.
 * The string-based Sign finds the certificate through CertUtils, checks it with Utils.checkCert
 * and then calls the certificate-based Sign. That method decodes the hash and passes it to
 * CmsSignerWithHash.sign. Failures are reported as SIG_RESPONSE_CODE values instead of exceptions,
 * except for null arguments to the inner Sign.
 */
using log4net;
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using TokenSigning.Utils;

namespace TokenSigning.Signature
{
    public class PDFSigner
    {
        private const string DigestMethod_SHA1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        private const string SignatureMethod_SHA1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);
        public byte[] Sign(string data, X509Certificate2 certificate, out int code)
        {
            // Starts at error so that every early return below leaves a defined code; only the
            // catch paths refine it.
            code = (int)Common.SIG_RESPONSE_CODE.error;
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            byte[] bytes = null;
            // Hex is tried before Base64, so text valid in both forms is read as hex. For example,
            // if StringToByteArray accepts "abcd", it yields the two bytes 0xAB 0xCD rather than
            // the three bytes Base64 would give.
            try
            {
                //hex
                bytes = Utils.Utils.StringToByteArray(data);
            }
            catch
            {
                try
                {
                    //base 64
                    bytes = Convert.FromBase64String(data);
                }
                catch (Exception exception)
                {
                    _LOG.Error(exception);
                    code = (int)Common.SIG_RESPONSE_CODE.can_not_load_document;
                    return null;
                }
            }
            try
            {
                var signer = new CmsSignerWithHash();
                // bytes is treated as a finished SHA-256 digest. The certificate's raw DER bytes
                // are passed along so that the same certificate is embedded in the message.
                byte[] signature = signer.sign(bytes, certificate.RawData, certificate);
                var str = Convert.ToBase64String(signature);
                _LOG.Info("Hash: " + data + ". Sig: " + str);
                return signature;
            }
            catch (Exception exception)
            {
                _LOG.Error(exception);
                // Cancellation is recognised only by matching these message fragments; any other
                // failure text maps to failed.
                if (exception.Message.Contains("action was cancelled by the user") || exception.Message.Contains("Unspecified error"))
                {
                    code = (int)Common.SIG_RESPONSE_CODE.user_cancel;
                }
                else
                {
                    code = (int)Common.SIG_RESPONSE_CODE.failed;
                }
            }
            return null;
        }
        public Common.TSSigReponse Sign(string data, string serial, string keyUsages, string alterName)
        {

            Common.TSSigReponse response = new Common.TSSigReponse();
            CertUtils utils = new CertUtils();
            var code = 1;
            // GetCertificate reports through code: a null certificate with code 0 is read as the
            // user cancelling the selection, and any other value as no match for serial.
            var mscertificate = utils.GetCertificate(serial, out code, keyUsages, alterName);
            if ((mscertificate) == null)
            {
                if (code == 0)
                {
                    response.code = (int)Common.SIG_RESPONSE_CODE.user_cancel;
                    response.data = "user cancale";
                }
                else
                {
                    response.code = (int)Common.SIG_RESPONSE_CODE.not_found_cert;
                    response.data = "not found certificate with serial: " + serial;
                }
                return response;
            }
            if (!mscertificate.HasPrivateKey)
            {
                response.code = (int)Common.SIG_RESPONSE_CODE.private_key_not_exsit;
                return response;
            }
            response = Utils.Utils.checkCert(mscertificate);
            // Any code other than 1 from checkCert is passed back unchanged, along with whatever
            // data checkCert set.
            if (response.code != 1)
            {
                return response;
            }

            response.code = (int)Common.SIG_RESPONSE_CODE.failed;
            try
            {
                var dataSign = Sign(data, mscertificate, out code);
                if (dataSign == null)
                {
                    // The inner Sign sets code before returning null, so its specific code
                    // replaces failed here.
                    response.code = code;
                    return response;
                }
                response.code = (int)Common.SIG_RESPONSE_CODE.success;
                response.data = Convert.ToBase64String(dataSign);
            }
            catch (Exception exception)
            {
                _LOG.Error(exception);
                response.code = (int)Common.SIG_RESPONSE_CODE.error;
            }

            return response;
        }
    }


}
