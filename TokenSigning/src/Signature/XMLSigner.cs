/*
 * Adds an enveloped XML digital signature to an XML document and checks such signatures. The
 * byte-array Sign loads the document, signs the whole of it with RSA-SHA256 using the
 * certificate's private key, appends the Signature element to the root and returns the result as
 * UTF-8 bytes. The serial-based Sign finds and checks the certificate through CertUtils and
 * Utils.checkCert before calling it. It then packs the outcome into a TSSigReponse with a Base64
 * payload. VerifySignature reads the first Signature element back and validates it.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using TokenSigning.Certificate;
using TokenSigning.Common;
using TokenSigning.Utils;

namespace TokenSigning.Signature
{
    public class XmlSigOptions
    {
    }

    public class XMLSigner
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        private CertificateValidator certificateValidator = new CertificateValidator();
        private const string DigestMethod_SHA1 = "http://www.w3.org/2000/09/xmldsig#sha1";
        private const string SignatureMethod_SHA1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        public byte[] Sign(byte[] data, X509Certificate2 certificate, out int code)
        {
            code = (int)SIG_RESPONSE_CODE.error;
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            XmlDocument xmlDocument = null;
            try
            {
                using (MemoryStream inStream = new MemoryStream(data))
                {
                    // Setting XmlResolver to null stops the loader from fetching external DTDs or
                    // entities. PreserveWhitespace false drops insignificant whitespace before
                    // signing, and the returned bytes are written from this normalized document.
                    xmlDocument = new XmlDocument
                    {
                        PreserveWhitespace = false,
                        XmlResolver = null
                    };
                    xmlDocument.Load(inStream);
                }
                if (xmlDocument == null)
                {
                    _LOG.Error("can not load xml document!");
                    code = (int)SIG_RESPONSE_CODE.can_not_load_document;
                    return null;
                }
            }
            catch (Exception exception)
            {
                _LOG.Error("Load document error. " + exception.Message);
                code = (int)SIG_RESPONSE_CODE.can_not_load_document;
                return null;
            }
            try
            {
                // The cast requires the private key to be an RSACryptoServiceProvider. Any other
                // key type throws here and ends in the failed code below.
                var signedXml = new SignedXml(xmlDocument)
                {
                    SigningKey = (RSACryptoServiceProvider)certificate.PrivateKey,
                    SignedInfo = { SignatureMethod = SignedXml.XmlDsigRSASHA256Url }
                };
                // An empty Uri references the whole document. The enveloped transform excludes the
                // Signature element itself from the digest, so appending it afterwards does not
                // alter the digested content.
                var reference = new Reference
                {
                    Uri = "",
                    DigestMethod = SignedXml.XmlDsigSHA256Url
                };

                var xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform();
                reference.AddTransform(xmlDsigEnvelopedSignatureTransform);
                signedXml.AddReference(reference);


                // KeyInfo carries both the raw RSA public key and the certificate, so a verifier
                // can check the signature from the document alone.
                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new RSAKeyValue((RSA)certificate.PublicKey.Key));
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                XmlElement xml = signedXml.GetXml();
                // ImportNode is needed because GetXml builds the element in a separate document.
                // Appending it to DocumentElement places the signature inside the signed root,
                // where the enveloped transform removes it from the digest.
                xmlDocument.DocumentElement.AppendChild(xmlDocument.ImportNode(xml, true));
                _LOG.Info("Xml signing success");
                code = (int)SIG_RESPONSE_CODE.success;
                return Encoding.UTF8.GetBytes(xmlDocument.OuterXml);
            }
            catch (Exception exception)
            {
                _LOG.Error(exception);
                // Uses the same message-text test as PDFSigner to tell cancellation apart from
                // other failures.
                if (exception.Message.Contains("action was cancelled by the user") || exception.Message.Contains("Unspecified error"))
                {
                    code = (int)SIG_RESPONSE_CODE.user_cancel;
                }
                else
                {
                    code = (int)SIG_RESPONSE_CODE.failed;
                }
            }
            return null;
        }
        public TSSigReponse Sign(byte[] data, string serial, string keyUsages, string alterName)
        {

            TSSigReponse response = new TSSigReponse();
            CertUtils utils = new CertUtils();
            var code = 1;
            // GetCertificate reports through code: a null certificate with code 0 means the user
            // cancelled, and any other value means no certificate matched serial.
            var mscertificate = utils.GetCertificate(serial, out code, keyUsages, alterName);
            if ((mscertificate) == null)
            {
                if (code == 0)
                {
                    response.code = (int)SIG_RESPONSE_CODE.user_cancel;
                    response.data = "user cancale";
                }
                else
                {
                    response.code = (int)SIG_RESPONSE_CODE.not_found_cert;
                    response.data = "not found certificate with serial: " + serial;
                }
                return response;
            }
            if (!mscertificate.HasPrivateKey)
            {
                response.code = (int)SIG_RESPONSE_CODE.private_key_not_exsit;
                return response;
            }
            response = Utils.Utils.checkCert(mscertificate);
            // Any code other than 1 from checkCert is returned unchanged, along with whatever data
            // checkCert set.
            if (response.code != 1)
            {
                return response;
            }

            response.code = (int)SIG_RESPONSE_CODE.failed;
            try
            {
                var dataSign = Sign(data, mscertificate, out code);
                if (dataSign == null)
                {
                    // The inner Sign sets code before returning null, so its load, cancel or
                    // failed code replaces failed here.
                    response.code = code;
                    return response;
                }
                response.code = (int)SIG_RESPONSE_CODE.success;
                response.data = Convert.ToBase64String(dataSign);
            }
            catch (Exception exception)
            {
                _LOG.Error(exception);
                response.code = (int)SIG_RESPONSE_CODE.error;
            }

            return response;
        }

        /// <summary>
        /// Returns false for null input or when no element named Signature exists. Malformed XML
        /// makes LoadXml throw to the caller.
        /// </summary>
        public bool VerifySignature(byte[] signedData)
        {
            if (signedData == null)
            {
                return false;
            }

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(Encoding.UTF8.GetString(signedData));

            SignedXml signedXml = new SignedXml(xmlDocument);
            // GetElementsByTagName matches on the qualified name, so a prefixed ds:Signature
            // element is not found, and only the first match is checked.
            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

            if (nodeList == null || nodeList.Count == 0)
            {
                return false;
            }

            signedXml.LoadXml((XmlElement)nodeList[0]);
            // CheckSignature without arguments validates with the key found in the signature's own
            // KeyInfo. It therefore confirms integrity against that embedded key, not trust in the
            // certificate.
            return signedXml.CheckSignature();
        }

    }
}
