using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TokenSigning.Common;
using TokenSigning.Dialog;
using TokenSigning.Token;

namespace TokenSigning.Keystore
{
    /// <summary>
    /// Software keys for certificates that need no token. A key pair lives in this process only,
    /// under its keyID, from GenerateKeyPair until its certificate is saved as a PFX.
    /// </summary>
    public class SoftKeyHandle
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        private static readonly Dictionary<string, AsymmetricCipherKeyPair> _KeyPairs = new Dictionary<string, AsymmetricCipherKeyPair>();

        public TSResponseSoftKey GenerateKeyPair(string subjectDN)
        {
            TSResponseSoftKey response = new TSResponseSoftKey();
            try
            {
                RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                AsymmetricCipherKeyPair keyPair = generator.GenerateKeyPair();

                response.data = new JcaPKCS10CertificationRequestBuilder(subjectDN, keyPair.Public).Build(data =>
                {
                    ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
                    signer.Init(true, keyPair.Private);
                    signer.BlockUpdate(data, 0, data.Length);
                    return signer.GenerateSignature();
                });
                response.privateKey = JcaPKCS10CertificationRequestBuilder.ToPem(keyPair.Private);
                response.publicKey = JcaPKCS10CertificationRequestBuilder.ToPem(keyPair.Public);
                response.keyID = Guid.NewGuid().ToString("N");
                lock (_KeyPairs)
                {
                    _KeyPairs[response.keyID] = keyPair;
                }
                response.code = 1;
            }
            catch (Exception ex)
            {
                _LOG.Error(ex);
                response.code = 0;
                response.error = ex.Message;
            }

            return response;
        }

        public TSReponse ImportCertificate(string keyID, string certBase64, string certCA)
        {
            TSReponse response = new TSReponse();
            try
            {
                AsymmetricCipherKeyPair keyPair;
                lock (_KeyPairs)
                {
                    _KeyPairs.TryGetValue(keyID, out keyPair);
                }
                if (keyPair == null)
                {
                    response.code = 0;
                    response.error = "Not found key " + keyID;
                    return response;
                }

                X509Certificate certificate = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certBase64));
                if (!certificate.GetPublicKey().Equals(keyPair.Public))
                {
                    response.code = 0;
                    response.error = "The certificate does not belong to key " + keyID;
                    return response;
                }
                IList<X509Certificate> caCertificates = TokenHandle.ReadCertificates(certCA);

                string password = PinDialog.Ask("PFX password", "Choose a password for the PFX file");
                if (password == null)
                {
                    response.code = 2;
                    response.error = "User cancelled";
                    return response;
                }

                // SHA-1/3DES as `openssl pkcs12 -export -legacy` writes, which Mono's PKCS#12 import reads.
                Pkcs12Store store = new Pkcs12StoreBuilder()
                    .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                    .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                    .Build();
                List<X509CertificateEntry> chain = new List<X509CertificateEntry> { new X509CertificateEntry(certificate) };
                foreach (X509Certificate caCertificate in caCertificates)
                {
                    chain.Add(new X509CertificateEntry(caCertificate));
                }
                string name = GetCommonName(certificate);
                store.SetKeyEntry(name, new AsymmetricKeyEntry(keyPair.Private), chain.ToArray());

                string folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".pfx");
                using (FileStream stream = File.Create(path))
                {
                    store.Save(stream, password.ToCharArray(), new SecureRandom());
                }

                lock (_KeyPairs)
                {
                    _KeyPairs.Remove(keyID);
                }
                response.code = 1;
                response.data = path;
            }
            catch (Exception ex)
            {
                _LOG.Error(ex);
                response.code = 0;
                response.error = ex.Message;
            }

            return response;
        }

        private static string GetCommonName(X509Certificate certificate)
        {
            IList<string> values = certificate.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN);
            return values.Count > 0 ? values[0] : certificate.SerialNumber.ToString(16);
        }
    }
}
