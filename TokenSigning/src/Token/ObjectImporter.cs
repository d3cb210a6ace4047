using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.Common;

namespace TokenSigning.Token
{
    /// <summary>
    /// Object not found exception
    /// </summary>
    [Serializable()]
    class ObjectNotFoundException : Exception
    {
        /// <summary>
        /// ObjectNotFoundException constructor
        /// </summary>
        public ObjectNotFoundException() : base()
        {
        }

        /// <summary>
        /// ObjectNotFoundException constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        public ObjectNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// ObjectNotFoundException constructor
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception</param>
        public ObjectNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// ObjectNotFoundException constructor used for deserialization
        /// </summary>
        /// <param name="info">Serialization info</param>
        /// <param name="context">Streaming context</param>
        protected ObjectNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Functions for importing PKCS#11 objects from file data
    /// </summary>
    public static class ObjectImporter
    {
        /// <summary>
        /// Imports X.509 certificate and its corresponding RSA key from
        /// binary format (DER-encoded certificate) to cryptographic token
        /// </summary>
        /// <param name="session">Cryptographic session</param>
        /// <param name="certificate">Binary data to be imported</param>
        /// <returns>Handle to the imported object</returns>
        public static IObjectHandle ImportCertificate(ISession session, byte[] certificate)
        {
            // Parse certificate
            X509CertificateParser parser = new X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate x509 = parser.ReadCertificate(certificate);

            // Check presence of corresponding RSA private key
            if (!(x509.GetPublicKey() is RsaKeyParameters))
            {
                // Only RSA is supported because the key search below matches on modulus and public
                // exponent.
                throw new NotSupportedException("Currently only RSA keys are supported");
            }

            RsaKeyParameters rsa = (RsaKeyParameters)x509.GetPublicKey();

            // Specify how the key should be searched
            List<IObjectAttribute> keySearchTemplate = new List<IObjectAttribute>();
            keySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            keySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA));
            // PKCS#11 stores big integers as unsigned big-endian bytes. The signed form would add
            // a leading 0x00 when the top bit is set, and then the template would not match.
            keySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, rsa.Modulus.ToByteArrayUnsigned()));
            keySearchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PUBLIC_EXPONENT, rsa.Exponent.ToByteArrayUnsigned()));

            // Search for private key
            List<IObjectHandle> foundObjects = session.FindAllObjects(keySearchTemplate);
            // Zero matches and several matches both throw, so an ambiguous key is rejected rather
            // than guessed. Private objects are visible only to a logged-in session, so without
            // login the search finds nothing.
            if (foundObjects.Count != 1)
            {
                throw new ObjectNotFoundException("Corresponding RSA private key not found");
            }

            IObjectHandle privateKey = foundObjects[0];

            // Get private key CKA_LABEL and CKA_ID attributes
            List<CKA> attributesToGet = new List<CKA>();
            attributesToGet.Add(CKA.CKA_LABEL);
            attributesToGet.Add(CKA.CKA_ID);
            // Values come back in request order, so index 0 is the label and index 1 is the ID.
            // Reordering attributesToGet breaks the indexing below.
            List<IObjectAttribute> objectAttributes = session.GetAttributeValue(privateKey, attributesToGet);

            // Specify how the certificate should be stored
            List<IObjectAttribute> certificateAtributes = new List<IObjectAttribute>();
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
            // Stored persistently on the token and readable without login.
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_PRIVATE, false));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODIFIABLE, true));
            // Copying the key's label and CKA_ID lets applications pair the certificate with its
            // private key.
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_LABEL, objectAttributes[0].GetValueAsString()));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TRUSTED, false));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SUBJECT, x509.SubjectDN.GetDerEncoded()));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, objectAttributes[1].GetValueAsByteArray()));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ISSUER, x509.IssuerDN.GetDerEncoded()));
            // The serial is stored as a full DER INTEGER with tag and length, not as raw bytes.
            // For example, serial 1 becomes 02 01 01.
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_SERIAL_NUMBER, new DerInteger(x509.SerialNumber).GetDerEncoded()));
            certificateAtributes.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, x509.GetEncoded()));

            // Create certificate
            return session.CreateObject(certificateAtributes);
        }
    }
}
