using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using TokenSigning;
using TokenSigning.Common;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Tests
{
    /// <summary>
    /// genCsrWithSoftKey and importCertWithSoftKey through the handler; the PFX goes to a Desktop
    /// folder in a temp dir (XDG_DESKTOP_DIR, which Mono's Desktop follows).
    /// </summary>
    public class SoftKeyHandleTests
    {
        const string Dn = "CN=Asha Rao, L=Chennai, ST=Tamil Nadu, postalCode=600001, C=IN";

        static TSResponseSoftKey GenCsr(string dn)
        {
            return new TokenSigningHandler().GenCsrWithSoftKey(new JObject { ["subjectDN"] = dn });
        }

        static TSReponse Import(string keyID, X509Certificate cert, string password)
        {
            using (new DialogAnswer(password))
                return new TokenSigningHandler().ImportCertWithSoftKey(new JObject {
                    ["keyID"] = keyID, ["certBase64"] = Convert.ToBase64String(cert.GetEncoded()), ["certCA"] = TestCa.ChainPem });
        }

        [Fact]
        public void GenCsrWithSoftKeyGivesAVerifiedRequestAndTheKeyPair()
        {
            var rsp = GenCsr(Dn);
            Assert.True(rsp.code == 1, rsp.error);
            var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(rsp.data)).ReadObject();
            Assert.True(csr.Verify());
            Assert.Equal(new X509Name(Dn), csr.GetCertificationRequestInfo().Subject);
            var keyPair = (AsymmetricCipherKeyPair)new PemReader(new StringReader(rsp.privateKey)).ReadObject();
            var publicKey = (RsaKeyParameters)new PemReader(new StringReader(rsp.publicKey)).ReadObject();
            Assert.Equal(csr.GetPublicKey(), keyPair.Public);
            Assert.Equal(csr.GetPublicKey(), publicKey);
            Assert.Equal(2048, publicKey.Modulus.BitLength);
            Assert.False(string.IsNullOrEmpty(rsp.keyID));

            Assert.Equal("Bad Request", GenCsr("").error);
            rsp = GenCsr("CN=Asha, Planet=Mars");
            Assert.Equal(0, rsp.code);
            Assert.Contains("Planet", rsp.error);
        }

        [Fact]
        public void ImportCertWithSoftKeyWritesAPfxWithKeyAndChain()
        {
            string desktop = Path.Combine(Path.GetTempPath(), "desk-" + Guid.NewGuid().ToString("N"), "Desktop");
            string old = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                var csr = GenCsr(Dn);
                var cert = TestCa.Issue(csr.data);
                var rsp = Import(csr.keyID, cert, "s3cret!");
                Assert.True(rsp.code == 1, rsp.error);
                Assert.Equal(Path.Combine(desktop, "Asha Rao.pfx"), rsp.data);

                // Mono's own PKCS#12 reader opens it: the certificate with its key, and the chain.
                var pfx = new X509Certificate2(rsp.data, "s3cret!");
                Assert.True(pfx.HasPrivateKey);
                Assert.Equal(((RsaKeyParameters)cert.GetPublicKey()).Modulus.ToByteArrayUnsigned(), ((RSA)pfx.PrivateKey).ExportParameters(true).Modulus);
                // The chain (Mono's collection import keeps only the leaf, so read it with BouncyCastle).
                var store = new Pkcs12StoreBuilder().Build();
                using (var f = File.OpenRead(rsp.data)) store.Load(f, "s3cret!".ToCharArray());
                string alias = store.Aliases.Single(a => store.IsKeyEntry(a));
                Assert.Equal(new[] { cert, TestCa.Sub, TestCa.Root }, store.GetCertificateChain(alias).Select(e => e.Certificate).ToArray());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", old);
                try { Directory.Delete(Path.GetDirectoryName(desktop), true); } catch { }
            }
        }

        [Fact]
        public void ImportCertWithSoftKeyErrors()
        {
            var csr = GenCsr(Dn);
            var cert = TestCa.Issue(csr.data);
            var other = TestCa.Issue(new X509Name("CN=Someone Else"), TestCa.NewKey(1024).Public);

            var rsp = Import(csr.keyID, other, "pw");
            Assert.Equal(0, rsp.code);
            Assert.Contains("does not belong", rsp.error);
            rsp = Import(Guid.NewGuid().ToString("N"), cert, "pw");
            Assert.Equal(0, rsp.code);
            Assert.Contains("Not found key", rsp.error);
            Assert.Equal(2, Import(csr.keyID, cert, null).code);
        }
    }
}
