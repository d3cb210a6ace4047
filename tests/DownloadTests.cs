using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using PortalStandIn;
using TokenSigning;
using TokenSigning.Common;
using TokenSigning.Dialog;
using TokenSigning.Download;
using TokenSigning.Token;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
        const string App = "APP1", Pass = "Pass#1";

        /// <summary>The portal stand-in with one application, in a temp folder.</summary>
        sealed class Portal : IDisposable
        {
            public readonly StandInServer S;
            readonly string _dir = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N"));
            public Portal(int port = 0)
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(Path.Combine(_dir, "apps.json"), "[{\"id\":\"" + App + "\",\"passphrase\":\"" + Pass + "\",\"type\":\"Both\","
                    + "\"certification_class\":\"Class3\",\"validity\":\"1\",\"common_name\":\"Asha Rao\",\"city\":\"Pune\","
                    + "\"state\":\"Maharashtra\",\"postal_code\":\"411001\",\"email\":\"asha@example.in\",\"is_authoriser\":\"0\"}]");
                S = new StandInServer(Path.Combine(_dir, "apps.json"), Path.Combine(_dir, "state"), StandInServer.LoadTlsCertificate());
                S.Start(port, 0);
            }
            public void Dispose() { S.Dispose(); try { Directory.Delete(_dir, true); } catch { } }
        }

        static Dictionary<string, string> Issue(string csrPem, string type)
        {
            var csr = (Pkcs10CertificationRequest)new PemReader(new StringReader(csrPem)).ReadObject();
            return new Dictionary<string, string> { { "csr", Convert.ToBase64String(csr.GetEncoded()) }, { "application", App },
                { "passphrase", Pass }, { "certificateType", type } };
        }

        /// <summary>Posts to the form's own thread, as the agent's one UI thread does: Mono's
        /// WinForms context posts to the thread that first made one, another test's here.</summary>
        sealed class FormContext : System.Threading.SynchronizationContext
        {
            readonly Control _form;
            public FormContext(Control form) { _form = form; }
            public override void Post(System.Threading.SendOrPostCallback d, object state) { _form.BeginInvoke(d, state); }
        }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (var d in All(k)) yield return d;
            }
        }

        [Fact]
        public void SignPortalRequestSignsOnlyListedAbsolutePaths()
        {
            var h = new TokenSigningHandler();
            string body = "{\"applicationId\":\"APP1\",\"passphrase\":\"p\"}";
            var r = h.SignPortalRequest(body, new JObject { ["method"] = "POST", ["path"] = "/download-dsc-new/send-otp" });
            Assert.Equal(1, r.code);
            var j = JObject.Parse(r.data);
            long ts = long.Parse((string)j["timestamp"]);
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts, 0, 5);
            // HMAC-SHA256 under the client key over method, path, timestamp, nonce, SHA-256 of the body.
            string key = (string)typeof(ClientSigner).Assembly.GetType("TokenSigning.Download.ClientKeyMaterial")
                .GetField("Value").GetValue(null);
            string text = "POST\n/download-dsc-new/send-otp\n" + ts + "\n" + (string)j["nonce"] + "\n" + PortalClient.Sha256Hex(body);
            using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                Assert.Equal(BitConverter.ToString(mac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(),
                    (string)j["signature"]);

            var other = h.SignPortalRequest("", new JObject { ["method"] = "GET", ["path"] = "/utility/update.json" });
            Assert.Equal(-1, other.code);
            Assert.Contains("not permitted", other.error);
            var relative = h.SignPortalRequest("", new JObject { ["method"] = "GET", ["path"] = "download-dsc-new" });
            Assert.Equal(-1, relative.code);
            Assert.Contains("absolute", relative.error);
        }

        [Fact]
        public void WizardOpensBehindTheIntegrityCheck()
        {
            using (var f = new DownloadDscForm())
            {
                f.Show();
                Application.DoEvents();
                // This build carries no Authenticode signature, so the wizard stops at open.
                Assert.Contains(All(f).OfType<Label>(), l => l.Text.Contains("failed its integrity check (TokenSigning.exe carries no Authenticode signature)"));
                Assert.False(All(f).OfType<Button>().First(b => b.Text == "Find DSC").Enabled);
                // Start over does not pass the check either.
                typeof(DownloadDscForm).GetMethod("StartOver", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
                Application.DoEvents();
                Assert.Contains(All(f).OfType<Label>(), l => l.Text.Contains("failed its integrity check"));
                Assert.False(All(f).OfType<Button>().First(b => b.Text == "Find DSC").Enabled);
                f.Close();
            }
        }

        [Fact]
        public void TrayMenuHasItsItemsAndHistoryListsTheLog()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dl-hist-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            var pi = new ProcessIcon();
            try
            {
                DownloadLog.Append(new DownloadLogEntry { applicationId = "APP-H1", name = "Asha Rao", certificateType = "Signing", tokenSerial = "WDNX0001" });
                Assert.True(File.Exists(Path.Combine(dir, "TokenSigning", "downloads.log")));

                pi.Display();
                var menu = (ContextMenuStrip)typeof(ProcessIcon).GetField("_contextMenu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pi);
                var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
                Assert.Equal(new[] { "Download DSC...", "Download history...", "Check for updates...", "About ZenraTro-Utility", "Exit" },
                    items.Select(i => i.Text));

                items[1].PerformClick();
                var hist = Application.OpenForms.OfType<DownloadHistoryForm>().Last();
                var row = All(hist).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "APP-H1", "Asha Rao", "Signing" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
                hist.Close();
            }
            finally
            {
                pi.Dispose();
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task PortalFlowIssuesACertificateForTheTokensCsr()
        {
            SoftHsm.Setup();
            using (var p = new Portal())
            {
                var pc = new PortalClient(p.S.PortalBaseUrl);
                await pc.InitAsync();
                Assert.True((await pc.SendOtpAsync(App, Pass)).success);
                JObject enrolment = await pc.VerifyAsync(App, Pass, p.S.LastOtp(App));
                var status = await pc.GetStatusAsync(App, Pass, "0");
                Assert.True(status.success && status.signingRequired && !status.signingIssued);

                // The wizard's token step: list by TokenPolicy.DllList, evaluate, new key + CSR for DnBuilder's DN.
                var h = new TokenSigningHandler();
                var tokens = JsonConvert.DeserializeObject<List<TkInfo>>(h.GetTokenList(new JObject { ["dllList"] = TokenPolicy.DllList }).data);
                TkInfo tok = tokens.First(t => t.SerialNumber.Trim() == SoftHsm.Serial && t.DllName == SoftHsm.Watchdata);
                var dec = TokenPolicy.Evaluate(tok, h);
                Assert.True(dec.Allowed, dec.Reason);
                Assert.Equal(new[] { "proxkey", "140-3", "proxkey-serial-rule" }, new[] { dec.Family.Key, dec.Fips, dec.Method });
                string dn = DnBuilder.Build(enrolment);
                TSReponse csr;
                // Off this thread, as the wizard does: the PIN dialog installs a WinForms context there.
                using (new DialogAnswer(SoftHsm.Pin))
                    csr = await Task.Run(() => h.GenCsrWithNewKey(new JObject { ["dllName"] = tok.DllName, ["tokenSerial"] = SoftHsm.Serial, ["userName"] = dn }));
                Assert.True(csr.code == 1, csr.error);

                var r = await pc.GetCertificateAsync(Issue(csr.data, "Signing"), "POST");
                Assert.True(r.success, r.message);
                var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(r.cert));
                var req = (Pkcs10CertificationRequest)new PemReader(new StringReader(csr.data)).ReadObject();
                Assert.Equal(req.GetPublicKey(), cert.GetPublicKey());
                Assert.Equal(new[] { "Asha Rao", "Pune", "Maharashtra", "411001", "IN" }, cert.SubjectDN.GetValueList());
                Assert.True((await pc.GetStatusAsync(App, Pass, "0")).signingIssued);
            }
        }

        [Fact]
        public async Task PortalRefusalsAndTheGetFallback()
        {
            using (var p = new Portal())
            {
                var pc = new PortalClient(p.S.PortalBaseUrl);
                await pc.InitAsync();
                Assert.Equal("PASSPHRASE_INVALID", (await pc.SendOtpAsync(App, "wrong")).errorCode);
                Assert.True((await pc.SendOtpAsync(App, Pass)).success);
                string otp = p.S.LastOtp(App);
                var bad = await Assert.ThrowsAsync<Exception>(() => pc.VerifyAsync(App, Pass, ((int.Parse(otp) + 1) % 1000000).ToString("D6")));
                Assert.Equal("The OTP you entered is incorrect.", bad.Message);
                await pc.VerifyAsync(App, Pass, otp);

                // POST answered 405 with a page: AUTO asks again by GET.
                p.S.GetCertificatePostAllowed = false;
                var soft = new TokenSigningHandler().GenCsrWithSoftKey(new JObject { ["subjectDN"] = "CN=Asha Rao,C=IN" });
                var r = await pc.GetCertificateAsync(Issue(soft.data, "Encryption"), "AUTO");
                Assert.True(r.success, r.message);

                p.S.MinVersion = "2.3.0";
                var up = await Assert.ThrowsAsync<PortalClient.UpgradeRequiredException>(() => new PortalClient(p.S.PortalBaseUrl).InitAsync());
                Assert.Equal("2.3.0", up.MinVersion);
            }
        }

        [Fact]
        public void TokenPolicyRefusesOtherTokens()
        {
            SoftHsm.Setup();
            var h = new TokenSigningHandler();
            var older = TokenPolicy.Evaluate(new TkInfo { DllName = SoftHsm.Watchdata, SerialNumber = SoftHsm.OtherSerial }, h);
            Assert.False(older.Allowed);
            Assert.Equal("140-2", older.Fips);
            Assert.Contains("WDNX", older.Reason);
            var unknown = TokenPolicy.Evaluate(new TkInfo { DllName = SoftHsm.Unknown, SerialNumber = SoftHsm.OtherSerial }, h);
            Assert.False(unknown.Allowed);
            Assert.Null(unknown.Family);
            Assert.Contains("Unknown token vendor", unknown.Reason);
        }

        [Fact]
        public async Task UpdateCheckOffersNewerAndRefusesUnsignedInstaller()
        {
            using (var p = new Portal(48443))
            {
                Assert.Equal(p.S.UpdateCheckUrl, AutoUpdater.CheckUrl);
                p.S.UpdateVersion = "2.2.0";
                Assert.Null(await AutoUpdater.CheckAsync(true));
                p.S.UpdateVersion = "2.3.0";
                UpdateManifest m = await AutoUpdater.CheckAsync(true);
                Assert.Equal("2.3.0", m.version);

                var wrongSum = new UpdateManifest { version = m.version, url = m.url, sha256 = new string('0', 64) };
                Assert.Contains("(checksum)", await AutoUpdater.DownloadAndInstallAsync(wrongSum, null));
                Assert.Equal("Downloaded file is not signed by JalteRex. Update aborted.", await AutoUpdater.DownloadAndInstallAsync(m, null));

                // The dialog's Download and install ends on the refusal, not on a progress report still queued.
                string shown = null;
                var ui = new System.Threading.Thread(() =>
                {
                    try
                    {
                        using (var f = new UpdateForm(m))
                        {
                            f.Show();
                            System.Threading.SynchronizationContext.SetSynchronizationContext(new FormContext(f));
                            Button install = All(f).OfType<Button>().First(b => b.Text == "Download and install");
                            install.PerformClick();
                            DateTime end = DateTime.UtcNow.AddSeconds(60);
                            while (!install.Enabled && DateTime.UtcNow < end) Application.DoEvents();
                            for (end = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < end;) Application.DoEvents();
                            shown = ((Label)typeof(UpdateForm).GetField("_lStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Text;
                        }
                    }
                    catch (Exception e) { shown = e.ToString(); }
                });
                ui.Start();
                ui.Join();
                Assert.Equal("Downloaded file is not signed by JalteRex. Update aborted.", shown);
            }
        }
    }
}
