using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using TokenSigning;
using TokenSigning.Token;
using Xunit;

namespace Tests
{
    /// <summary>
    /// getTokenList, genCsrWithNewKey, importCert and getFipsVersion through the handler, on the
    /// SoftHSM tokens made for the run.
    /// </summary>
    public class TokenHandleTests
    {
        const string Dn = "CN=Ravi Kumar, L=Pune, ST=Maharashtra, postalCode=411001, C=IN";

        public TokenHandleTests() { SoftHsm.Setup(); }

        static JObject Args(params string[] kv)
        {
            var o = new JObject();
            for (int i = 0; i < kv.Length; i += 2) o[kv[i]] = kv[i + 1];
            return o;
        }

        static TokenSigning.Common.TSReponse GenCsr(string driver, string serial, string dn, string pin)
        {
            using (var answer = new DialogAnswer(pin))
                return new TokenSigningHandler().GenCsrWithNewKey(Args("dllName", driver, "tokenSerial", serial, "userName", dn));
        }

        static TokenSigning.Common.TSReponse Import(string certBase64, string certCA, string pin)
        {
            using (var answer = new DialogAnswer(pin))
                return new TokenSigningHandler().ImportCert(Args("dllName", SoftHsm.Watchdata, "tokenSerial", SoftHsm.Serial, "certBase64", certBase64, "certCA", certCA));
        }

        [Fact]
        public void GetTokenListListsTheTokenUnderItsDriverName()
        {
            var h = new TokenSigningHandler();
            var rsp = h.GetTokenList(Args("dllList", SoftHsm.Watchdata + ", /usr/lib/softhsm/libsofthsm2.so, ..\\libsofthsm2, NoSuchDriver"));
            Assert.Equal(1, rsp.code);
            var list = JsonConvert.DeserializeObject<List<TkInfo>>(rsp.data);
            TkInfo tk = list.Single(t => t.SerialNumber.Trim() == SoftHsm.Serial);
            Assert.Equal("ProxKey", tk.Label.Trim());
            Assert.Equal(0x1001UL, tk.SlotId);
            Assert.StartsWith("SoftHSM", tk.ManufacturerId);
            // Only the plain driver name was loaded; the names with a path were dropped.
            Assert.All(list, t => Assert.Equal(SoftHsm.Watchdata, t.DllName));

            rsp = h.GetTokenList(Args("dllList", "/usr/lib/softhsm/libsofthsm2.so"));
            Assert.Equal("[]", rsp.data);
            rsp = h.GetTokenList(Args("dllList", ""));
            Assert.Equal(0, rsp.code);
            Assert.Equal("Bad Request", rsp.error);
        }

        [Fact]
        public void GenCsrWithNewKeySignsTheRequestOnTheToken()
        {
            var rsp = GenCsr(SoftHsm.Watchdata, SoftHsm.Serial, Dn, SoftHsm.Pin);
            Assert.True(rsp.code == (int)TkErrorCode.Success, rsp.error);
            var csr = (Pkcs10CertificationRequest)new PemReader(new System.IO.StringReader(rsp.data)).ReadObject();
            Assert.True(csr.Verify());
            Assert.Equal(2048, ((RsaKeyParameters)csr.GetPublicKey()).Modulus.BitLength);
            X509Name subject = csr.GetCertificationRequestInfo().Subject;
            Assert.Equal(new[] { "Ravi Kumar", "Pune", "Maharashtra", "411001", "IN" }, subject.GetValueList().ToArray());
            // Values typed as Pkcs11Configuration says: C printable, the others UTF-8.
            var rdns = Asn1Sequence.GetInstance(subject.ToAsn1Object()).Cast<Asn1Set>()
                .Select(s => Asn1Sequence.GetInstance(s[0])[1]).ToArray();
            Assert.IsType<DerPrintableString>(rdns[4]);
            Assert.All(rdns.Take(4), v => Assert.IsType<DerUtf8String>(v));
            // The private key stays on the token: sensitive, not extractable.
            WithToken(session =>
            {
                var key = session.FindAllObjects(new List<IObjectAttribute> {
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    session.Factories.ObjectAttributeFactory.Create(CKA.CKA_MODULUS, ((RsaKeyParameters)csr.GetPublicKey()).Modulus.ToByteArrayUnsigned()) }).Single();
                var a = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_SENSITIVE, CKA.CKA_EXTRACTABLE, CKA.CKA_TOKEN });
                Assert.True(a[0].GetValueAsBool() && !a[1].GetValueAsBool() && a[2].GetValueAsBool());
            });
        }

        [Fact]
        public void GenCsrWithNewKeyErrors()
        {
            Assert.Equal((int)TkErrorCode.NotFoundToken, GenCsr(SoftHsm.Watchdata, "WDNX999999999999", Dn, SoftHsm.Pin).code);
            Assert.Equal((int)TkErrorCode.NotFoundDllFile, GenCsr("NoSuchDriver.dll", SoftHsm.Serial, Dn, SoftHsm.Pin).code);
            Assert.Equal((int)TkErrorCode.NotFoundDllFile, GenCsr("/usr/lib/softhsm/libsofthsm2.so", SoftHsm.Serial, Dn, SoftHsm.Pin).code);
            Assert.Equal((int)TkErrorCode.UserCancel, GenCsr(SoftHsm.Watchdata, SoftHsm.Serial, Dn, null).code);
            var rsp = GenCsr(SoftHsm.Watchdata, SoftHsm.Serial, "CN=Ravi, FOO=bar", SoftHsm.Pin);
            Assert.Equal((int)TkErrorCode.GenCSRFailed, rsp.code);
            Assert.Contains("FOO", rsp.error);
            rsp = GenCsr(SoftHsm.Watchdata, SoftHsm.Serial, Dn, "00000000");
            Assert.Equal((int)TkErrorCode.Error, rsp.code);
            Assert.Contains("CKR_PIN_INCORRECT", rsp.error);
        }

        [Fact]
        public void ImportCertStoresTheCertificateNextToItsKey()
        {
            var csr = GenCsr(SoftHsm.Watchdata, SoftHsm.Serial, Dn, SoftHsm.Pin);
            var cert = TestCa.Issue(csr.data);
            var rsp = Import(Convert.ToBase64String(cert.GetEncoded()), TestCa.ChainPem, SoftHsm.Pin);
            Assert.True(rsp.code == (int)TkImportCertCode.Success, rsp.error);

            WithToken(session =>
            {
                var f = session.Factories.ObjectAttributeFactory;
                var stored = session.FindAllObjects(new List<IObjectAttribute> { f.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), f.Create(CKA.CKA_VALUE, cert.GetEncoded()) }).Single();
                var key = session.FindAllObjects(new List<IObjectAttribute> { f.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    f.Create(CKA.CKA_MODULUS, ((RsaKeyParameters)cert.GetPublicKey()).Modulus.ToByteArrayUnsigned()) }).Single();
                Assert.Equal(session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray(),
                             session.GetAttributeValue(stored, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray());
                foreach (var ca in new[] { TestCa.Sub, TestCa.Root })
                    Assert.Single(session.FindAllObjects(new List<IObjectAttribute> { f.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), f.Create(CKA.CKA_VALUE, ca.GetEncoded()) }));
            });
        }

        [Fact]
        public void ImportCertRefusesWhatDoesNotBelong()
        {
            // A certificate for a key that is not on the token.
            var other = TestCa.Issue(new X509Name("CN=Someone Else"), TestCa.NewKey(1024).Public);
            var rsp = Import(Convert.ToBase64String(other.GetEncoded()), "", SoftHsm.Pin);
            Assert.Equal((int)TkImportCertCode.ImportCertFailed, rsp.code);
            Assert.Contains("private key not found", rsp.error);
            Assert.Equal((int)TkImportCertCode.CertInvalid, Import(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "", SoftHsm.Pin).code);
            Assert.Equal((int)TkImportCertCode.CertInvalid, Import(Convert.ToBase64String(other.GetEncoded()), "not a certificate", SoftHsm.Pin).code);
            Assert.Equal((int)TkImportCertCode.UserCancel, Import(Convert.ToBase64String(other.GetEncoded()), "", null).code);
        }

        [Fact]
        public void GetFipsVersionAppliesTheSerialRule()
        {
            var h = new TokenSigningHandler();
            JObject Fips(string driver, string serial) => JObject.Parse(h.GetFipsVersion(Args("dllName", driver, "tokenSerial", serial)).data);

            var r = Fips(SoftHsm.Watchdata, SoftHsm.Serial);
            Assert.Equal("140-3", (string)r["fips"]);
            Assert.True((bool)r["allowed"]);
            r = Fips(SoftHsm.Watchdata, SoftHsm.OtherSerial);
            Assert.Equal("140-2", (string)r["fips"]);
            Assert.False((bool)r["allowed"]);
            r = Fips(SoftHsm.Unknown, SoftHsm.OtherSerial);
            Assert.Equal("unknown", (string)r["vendor"]);
            Assert.False((bool)r["allowed"]);
            Assert.Contains("rejected", (string)r["raw"]);
        }

        [Fact]
        public void GetMiddlewareHashHashesTheDriversItFinds()
        {
            // Under Mono the system folder is "", so a driver name resolves from the current folder.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = SoftHsm.DriverDir;
            try
            {
                var rsp = new TokenSigningHandler().GetMiddlewareHash(Args("dllName", "SignatureP11", "dllList", "NoSuchDriver.dll, ../SignatureP11.dll"));
                Assert.Equal(1, rsp.code);
                var items = JArray.Parse(rsp.data);
                Assert.Equal(2, items.Count);
                Assert.True((bool)items[0]["found"]);
                string sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create()
                    .ComputeHash(System.IO.File.ReadAllBytes("/usr/lib/softhsm/libsofthsm2.so"))).Replace("-", "").ToLowerInvariant();
                Assert.Equal(sha, (string)items[0]["sha256"]);
                Assert.False((bool)items[0]["signed"]);
                Assert.False((bool)items[1]["found"]);
                Assert.Equal(-1, new TokenSigningHandler().GetMiddlewareHash(Args()).code);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        /// <summary>A logged-in session on the WDNX token, opened by the test itself.</summary>
        static void WithToken(Action<ISession> action)
        {
            var factories = new Pkcs11InteropFactories();
            using (var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, SoftHsm.Watchdata, AppType.MultiThreaded))
            {
                var slot = lib.GetSlotList(SlotsType.WithTokenPresent).Single(s => s.GetTokenInfo().SerialNumber.Trim() == SoftHsm.Serial);
                using (var session = slot.OpenSession(SessionType.ReadOnly))
                {
                    session.Login(CKU.CKU_USER, SoftHsm.Pin);
                    action(session);
                }
            }
        }
    }
}
