/*
 * Supplies the certificate for the local listener. GetOrCreate decrypts the stored PFX with
 * current-user DPAPI and reuses it only when it has a private key, more than 30 days remain and
 * its Issuer string equals the given issuer's Subject. Otherwise Issue creates an RSA 2048-bit
 * leaf with BouncyCastle, signed by the issuer's private key, and GetOrCreate writes it back
 * encrypted. StorePath gives the one file location shared by GetOrCreate and RemoveStored. A
 * failure outside the read step returns the issuer itself.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1;

namespace TokenSigning.Common
{
    /// <summary>
    /// Per-install localhost listener identity = a leaf for CN=localhost, EKU serverAuth,
    /// SAN DNS:localhost + IP:127.0.0.1, signed by the embedded CA. Created at first start,
    /// stored as a DPAPI-protected (current user) PFX under %LOCALAPPDATA%, and re-issued
    /// when unusable, nearing expiry or issued by another CA.
    /// </summary>
    public static class ListenerCertificate
    {
        private static readonly ILog _LOG = LogManager.GetLogger(typeof(ListenerCertificate));

        /// <summary>
        /// CreateDirectory does nothing when the folder exists and lets the first write in
        /// GetOrCreate succeed; RemoveStored calls this too, so it may create an empty folder.
        /// </summary>
        private static string StorePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "TokenSigning");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "listener.pfx");
        }

        /// <summary>
        /// Removes the stored per-install listener certificate, if any.
        /// Best-effort: a locked file must not crash start-up.
        /// </summary>
        public static void RemoveStored()
        {
            try
            {
                string p = StorePath();
                if (File.Exists(p))
                    File.Delete(p);
            }
            catch { }
        }

        /// <summary>
        /// Return the per-install leaf, creating + persisting it on first run or when the
        /// stored one is unusable/near expiry. Any failure falls back to the embedded CA cert.
        /// </summary>
        public static X509Certificate2 GetOrCreate(X509Certificate2 issuer)
        {
            try
            {
                string path = StorePath();
                if (File.Exists(path))
                {
                    try
                    {
                        // Null entropy and CurrentUser scope must match the Protect call below; a
                        // file from another Windows account or a damaged file throws here and
                        // leads to re-issuing.
                        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                            File.ReadAllBytes(path), null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        var existing = new X509Certificate2(bytes, (string)null,
                            X509KeyStorageFlags.UserKeySet
                            | X509KeyStorageFlags.Exportable
                            | X509KeyStorageFlags.PersistKeySet);
                        // reuse while more than 30 days of life remain and still chained to
                        // the active issuing CA
                        if (existing.HasPrivateKey &&
                            existing.NotAfter > DateTime.UtcNow.AddDays(30) &&
                            existing.Issuer == issuer.Subject)
                        {
                            _LOG.Info("listener certificate: per-install leaf loaded (thumbprint "
                                      + existing.Thumbprint + ")");
                            return existing;
                        }
                        // Reached when a reuse test fails: a leaf with 20 days left is replaced,
                        // so a ten-year leaf from Issue lasts about ten years less 30 days; a
                        // changed issuer Subject also forces a new one.
                        _LOG.Warn("listener certificate: stored leaf unusable or near expiry - re-issuing");
                    }
                    catch (Exception ex)
                    {
                        _LOG.Warn("listener certificate: cannot read stored leaf (" + ex.Message + ") - re-issuing");
                    }
                }

                // An exception from Issue or from writing the file goes to the outer catch.
                X509Certificate2 leaf = Issue(issuer);
                byte[] pfx = leaf.Export(X509ContentType.Pfx, (string)null);
                // If this write fails, the new leaf is dropped and the outer catch returns the
                // issuer.
                File.WriteAllBytes(path, System.Security.Cryptography.ProtectedData.Protect(
                    pfx, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                _LOG.Info("listener certificate: new per-install leaf issued (thumbprint "
                          + leaf.Thumbprint + ")");
                return leaf;
            }
            catch (Exception ex)
            {
                _LOG.Error("listener certificate: per-install leaf failed (" + ex.Message
                           + ") - using embedded certificate");
                return issuer;
            }
        }

        /// <summary>
        /// Throws when the issuer's private key cannot be turned into a BouncyCastle key pair;
        /// GetOrCreate catches it and falls back to the issuer.
        /// </summary>
        private static X509Certificate2 Issue(X509Certificate2 issuer)
        {
            Org.BouncyCastle.X509.X509Certificate issuerBc = DotNetUtilities.FromX509Certificate(issuer);
            AsymmetricKeyParameter issuerKey = DotNetUtilities.GetKeyPair(issuer.PrivateKey).Private;

            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair leafKeys = kpg.GenerateKeyPair();

            var gen = new X509V3CertificateGenerator();
            // Random non-negative value of up to 120 bits plus one, so the serial is never zero: a
            // drawn 0 becomes 1.
            gen.SetSerialNumber(new BigInteger(120, random).Abs().Add(BigInteger.One));
            // The issuer's subject here is what lets the saved leaf pass the Issuer-equals-Subject
            // reuse test.
            gen.SetIssuerDN(issuerBc.SubjectDN);
            gen.SetSubjectDN(new X509Name("CN=localhost, O=ZenraTro Utility (this PC)"));
            // Starting a day back lets a client whose clock lags by up to a day accept the leaf.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(10));
            gen.SetPublicKey(leafKeys.Public);

            // Critical non-CA constraint, so the leaf cannot sign other certificates.
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            gen.AddExtension(X509Extensions.KeyUsage, true,
                new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, false,
                new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            gen.AddExtension(X509Extensions.SubjectAlternativeName, false,
                new GeneralNames(new GeneralName[]
                {
                    new GeneralName(GeneralName.DnsName, "localhost"),
                    new GeneralName(GeneralName.IPAddress, "127.0.0.1")
                }));
            // Key identifiers tie the leaf to the issuer's key so chain building can find the CA.
            gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false,
                new AuthorityKeyIdentifierStructure(issuerBc));
            gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
                new SubjectKeyIdentifierStructure(leafKeys.Public));

            ISignatureFactory signer = new Asn1SignatureFactory("SHA256WITHRSA", issuerKey, random);
            var leafBc = gen.Generate(signer);

            // One key entry: the leaf private key with its chain, leaf first then issuer.
            var store = new Pkcs12StoreBuilder().Build();
            var entries = new[]
            {
                new X509CertificateEntry(leafBc),
                new X509CertificateEntry(issuerBc)   // include the CA so the chain is complete
            };
            store.SetKeyEntry("zenratro-listener", new AsymmetricKeyEntry(leafKeys.Private), entries);

            using (MemoryStream ms = new MemoryStream())
            {
                // Empty password on save, null on load; Exportable is needed because GetOrCreate
                // exports the result to PFX again.
                store.Save(ms, new char[0], random);
                return new X509Certificate2(ms.ToArray(), (string)null,
                    X509KeyStorageFlags.UserKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
            }
        }
    }
}
