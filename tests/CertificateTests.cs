using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using CertStore;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using PortalStandIn;
using TokenSigning;
using TokenSigning.Certificate;
using TokenSigning.Signature;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in CA (AIA/OCSP/CRL over http://localhost), its certificate admitted with
    /// Utils.SetAllowCA and trusted in CurrentUser\Root, and a signer's certificate with its key
    /// put into CurrentUser\My by the token middleware's stand-in. All taken out again afterwards.
    /// </summary>
    public class CertificateFixture : IDisposable
    {
        public const string SignerEmail = "signer@test.example";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "cert-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _allowList = TokenSigning.Utils.Utils.CA_ALLOW_LIST;
        public readonly StandInServer Ca;
        public readonly X509Certificate2 Signer;

        public CertificateFixture()
        {
            Ca = new StandInServer(Path.Combine(_dir, "applications.json"), _dir, null);
            Ca.Start(0, 0);
            Signer = Place("CN=Test Signer,OU=Signing Unit,O=Test Org,C=IN", new IssueOptions { Email = SignerEmail });
            TokenSigning.Utils.Utils.SetAllowCA(Ca.CaCertificate.Thumbprint);
            Root(true);
        }

        public X509Certificate2 Place(string subject, IssueOptions options)
        {
            return UserStore.Add(Ca.IssuePfx(subject, "pw", options), "pw");
        }

        public void Root(bool add)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (add) store.Add(Ca.CaCertificate); else store.Remove(Ca.CaCertificate);
            store.Close();
        }

        public void Dispose()
        {
            UserStore.Remove(Signer);
            Root(false);
            TokenSigning.Utils.Utils.SetAllowCA(_allowList);
            Ca.Dispose();
            Directory.Delete(_dir, true);
        }
    }

    public class CertificateTests : IClassFixture<CertificateFixture>
    {
        private readonly CertificateFixture _f;
        private readonly TokenSigningHandler _handler = new TokenSigningHandler();

        public CertificateTests(CertificateFixture f) { _f = f; }

        private static JObject Req(string serial, string keyUsages = "", string alternativeName = "")
        {
            return new JObject { ["serial"] = serial, ["keyusages"] = keyUsages, ["alternativename"] = alternativeName };
        }

        private static string B64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }

        private static byte[] Sha256(string text) { using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(text)); }

        [Fact]
        public void GetCertificate_BySerialOrByKeyUsageAndAlternativeName()
        {
            var found = _handler.GetCertificate(Req(_f.Signer.SerialNumber));
            Assert.Equal(1, found.code);
            var info = JObject.Parse(found.data);
            Assert.Equal(_f.Signer.SerialNumber, (string)info["serial"]);
            Assert.Contains("CN=Test Signer", (string)info["subjectCN"]);
            Assert.Equal("Test Org", (string)info["subjectO"]);
            Assert.Equal("Signing Unit", (string)info["subjectOU"]);
            Assert.Equal(_f.Signer.Thumbprint, (string)info["thumbprint"]);
            Assert.Equal(Convert.ToBase64String(_f.Signer.RawData), (string)info["base64"]);

            var unknown = _handler.GetCertificate(Req("0badc0de"));
            Assert.Equal(3, unknown.code);
            Assert.Equal("Not found certificate", unknown.error);
            // keyusages and alternativename are optional.
            Assert.Equal(1, _handler.GetCertificate(new JObject { ["serial"] = _f.Signer.SerialNumber }).code);

            // Without a serial: the key usages and the subject alternative name pick the signer.
            var bySan = _handler.GetCertificate(Req(null, "DigitalSignature, NonRepudiation", CertificateFixture.SignerEmail));
            Assert.Equal(1, bySan.code);
            Assert.Equal(_f.Signer.Thumbprint, (string)JObject.Parse(bySan.data)["thumbprint"]);
            Assert.Equal(3, _handler.GetCertificate(Req(null, "KeyEncipherment", CertificateFixture.SignerEmail)).code);
            Assert.Equal(3, _handler.GetCertificate(Req(null, "", "nobody@test.example")).code);
        }

        [Fact]
        public void SignXml_SignatureVerifies_NonXmlFails()
        {
            var signed = _handler.SignXml(B64("<invoice><amount>10</amount></invoice>"), Req(_f.Signer.SerialNumber));
            Assert.Equal(1, signed.code);
            var xml = Convert.FromBase64String(signed.data);
            var signer = new XMLSigner();
            Assert.True(signer.VerifySignature(xml));
            Assert.False(signer.VerifySignature(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(xml).Replace(">10<", ">11<"))));
            Assert.Contains("Algorithm=\"" + System.Security.Cryptography.Xml.SignedXml.XmlDsigRSASHA256Url + "\"", Encoding.UTF8.GetString(xml));
            Assert.Contains("Algorithm=\"" + System.Security.Cryptography.Xml.SignedXml.XmlDsigSHA256Url + "\"", Encoding.UTF8.GetString(xml));
            Assert.Equal(1, _handler.SignXml(B64("<a/>"), new JObject { ["serial"] = _f.Signer.SerialNumber }).code);

            // Not XML: the signer's own code 6, not a failure of the handler.
            Assert.Equal(6, _handler.SignXml(B64("amount=10"), Req(_f.Signer.SerialNumber)).code);
        }

        [Fact]
        public void SignPdfHash_HexAndBase64_CmsSignatureVerifiesOverTheHash()
        {
            foreach (var doc in new[] { "pdf one", "pdf two" })
            {
                var hash = Sha256(doc);
                foreach (var data in new[] { BitConverter.ToString(hash).Replace("-", ""), Convert.ToBase64String(hash) })
                {
                    var res = _handler.SignPdfHash(data, Req(_f.Signer.SerialNumber));
                    Assert.Equal(1, res.code);
                    var cms = new CmsSignedData(Convert.FromBase64String(res.data));
                    var signerInfo = cms.GetSignerInfos().GetSigners().Single();
                    var cert = cms.GetCertificates().EnumerateMatches(null).Single();
                    Assert.Equal(_f.Signer.RawData, cert.GetEncoded());
                    // A verifier given the document as the detached content accepts the signature.
                    Assert.True(new CmsSignedData(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(doc)), cms.GetEncoded())
                        .GetSignerInfos().GetSigners().Single().Verify(cert));
                    Assert.True(_f.Signer.GetRSAPublicKey().VerifyHash(hash, signerInfo.GetSignature(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    hash[0] ^= 1;
                    Assert.False(_f.Signer.GetRSAPublicKey().VerifyHash(hash, signerInfo.GetSignature(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    hash[0] ^= 1;
                }
            }
            Assert.Equal(1, _handler.SignPdfHash(Convert.ToBase64String(Sha256("pdf")), new JObject { ["serial"] = _f.Signer.SerialNumber }).code);
            // Neither hex nor Base64: the signer's own code 6.
            Assert.Equal(6, _handler.SignPdfHash("not a hash!", Req(_f.Signer.SerialNumber)).code);
        }

        [Fact]
        public void AuthenByToken_SignsTheSession()
        {
            var res = _handler.AuthenByToken("session-42", Req(_f.Signer.SerialNumber));
            Assert.Equal(1, res.code);
            var xml = Convert.FromBase64String(res.data);
            Assert.True(new XMLSigner().VerifySignature(xml));
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(xml));
            Assert.Equal("session-42", doc.SelectSingleNode("/authen/session").InnerText);
            Assert.Equal(1, _handler.AuthenByToken("session-43", new JObject { ["serial"] = _f.Signer.SerialNumber }).code);
        }

        [Fact]
        public void CheckCert_RevokedExpiredAndNotAllowedIssuerAreRefused()
        {
            var hash = BitConverter.ToString(Sha256("pdf")).Replace("-", "");
            var revoked = _f.Place("CN=Revoked Signer,O=Test Org,C=IN", new IssueOptions());
            var expired = _f.Place("CN=Expired Signer,O=Test Org,C=IN",
                new IssueOptions { NotBefore = DateTime.UtcNow.AddDays(-30), NotAfter = DateTime.UtcNow.AddDays(-1) });
            try
            {
                _f.Ca.Revoke(revoked.SerialNumber);
                var res = _handler.SignPdfHash(hash, Req(revoked.SerialNumber));
                Assert.Equal(-1, res.code);
                Assert.Equal("The certificate is revoked", res.data);

                res = _handler.SignXml(B64("<a/>"), Req(expired.SerialNumber));
                Assert.Equal(-1, res.code);
                Assert.Equal("The certificate is expired", res.data);

                TokenSigning.Utils.Utils.SetAllowCA("a79e41380bab3ed7f5188d9a5209cefcb3ca6991");
                res = _handler.AuthenByToken("s", Req(_f.Signer.SerialNumber));
                Assert.Equal(-1, res.code);
                Assert.StartsWith("Certificate issued by this CA cannot be used", res.data);
            }
            finally
            {
                TokenSigning.Utils.Utils.SetAllowCA(_f.Ca.CaCertificate.Thumbprint);
                UserStore.Remove(revoked);
                UserStore.Remove(expired);
            }
        }

        [Fact]
        public void CertificateValidator_CrlAndTrustedRoot()
        {
            var validator = new CertificateValidator();
            var revoked = _f.Place("CN=Revoked Signer,O=Test Org,C=IN", new IssueOptions());
            try
            {
                _f.Ca.Revoke(revoked.SerialNumber);
                Assert.Equal(CRLCertStatus.REVOKED, validator.CheckCRL(Convert.ToBase64String(revoked.RawData)));
                Assert.Equal(CRLCertStatus.UNREVOKED, validator.CheckCRL(Convert.ToBase64String(_f.Signer.RawData)));
                // Judged at timeCheck: before the revocation the certificate was not revoked yet.
                Assert.Equal(CRLCertStatus.UNREVOKED, validator.CheckCRL(Convert.ToBase64String(revoked.RawData), null,
                    DateTime.Now.AddHours(-1).ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));
                // A user certificate without a subject key identifier still finds its issuer.
                var noSki = _f.Ca.IssuePfx("CN=No Ski,O=Test Org,C=IN", "pw", new IssueOptions { SubjectKeyIdentifier = false });
                Assert.Equal(CRLCertStatus.UNREVOKED, validator.CheckCRL(Convert.ToBase64String(new X509Certificate2(noSki, "pw").RawData)));
            }
            finally
            {
                UserStore.Remove(revoked);
            }

            Assert.Equal(CERTIFICATE_STATUS.GOOD, validator.ValidateCertificate(_f.Signer, null, null, null, VALIDATE_CERT_OPTION.USE_CRL));
            _f.Root(false);
            try
            {
                Assert.Equal(CERTIFICATE_STATUS.CERT_NOT_TRUSTED, validator.ValidateCertificate(_f.Signer, null, null, null, VALIDATE_CERT_OPTION.USE_CRL));
            }
            finally
            {
                _f.Root(true);
            }
        }
    }
}
