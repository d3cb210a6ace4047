using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using TokenSigning;
using TokenSigning.Dialog;
using TokenSigning.Download;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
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
    }
}
