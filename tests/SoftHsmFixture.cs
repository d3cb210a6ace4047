using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// The token stand-in for the tests: fresh SoftHSM tokens made once per run by
    /// stubs/token/setup-softhsm.sh in a temp folder, with SOFTHSM2_CONF set in-process. The
    /// driver names resolve through LD_LIBRARY_PATH, which must hold a drivers folder made by that
    /// script before mono starts (the loader reads it only at start).
    /// </summary>
    public static class SoftHsm
    {
        public const string Serial = "WDNX000000001001";      // label ProxKey
        public const string OtherSerial = "ACME000000001002"; // label Other
        public const string Pin = "11111111";
        public const string SoPin = "12345678";
        public const string Watchdata = "SignatureP11.dll";
        public const string Hypersecu = "eps2003csp11.dll";
        public const string Unknown = "softhsm2.dll";         // a name no FIPS rule knows

        private static string _Dir;

        /// <summary>Folder holding softhsm2.conf and the tokens of this run.</summary>
        public static string Dir { get { Setup(); return _Dir; } }

        /// <summary>The LD_LIBRARY_PATH folder that holds the driver names.</summary>
        public static string DriverDir
        {
            get
            {
                string dir = (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "").Split(':')
                    .FirstOrDefault(d => d.Length > 0 && File.Exists(Path.Combine(d, Watchdata)));
                if (dir == null)
                    throw new InvalidOperationException("No " + Watchdata + " on LD_LIBRARY_PATH: run stubs/token/setup-softhsm.sh DIR and start with LD_LIBRARY_PATH=DIR/drivers");
                return dir;
            }
        }

        public static void Setup()
        {
            if (_Dir != null) return;
            string dir = Path.Combine(Path.GetTempPath(), "softhsm-" + Guid.NewGuid().ToString("N"));
            string script = Path.Combine(RepoRoot(), "stubs", "token", "setup-softhsm.sh");
            Process p = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + script + "\" \"" + dir + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("setup-softhsm.sh failed: " + err);
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(dir, "softhsm2.conf"));
            EventHandler remove = (s, e) => { try { Directory.Delete(dir, true); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
            _Dir = dir;
            string check = DriverDir;
        }

        public static string RepoRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "token", "setup-softhsm.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }
    }

    /// <summary>
    /// Answers the next PIN / password dialog (the open form with an AcceptButton) on whatever
    /// thread shows it: types text and clicks OK, or clicks Cancel when text is null. Dispose stops
    /// waiting.
    /// </summary>
    public sealed class DialogAnswer : IDisposable
    {
        private volatile bool _stop;
        public volatile bool Answered;

        public DialogAnswer(string text)
        {
            new Thread(() =>
            {
                while (!Answered)
                {
                    Thread.Sleep(100);
                    if (_stop) return;
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null && f.IsHandleCreated && f.Visible);
                    if (form == null) continue;
                    Answered = true;
                    form.BeginInvoke((Action)(() =>
                    {
                        if (text == null) { ((Button)form.CancelButton).PerformClick(); return; }
                        form.Controls.OfType<TextBox>().First().Text = text;
                        ((Button)form.AcceptButton).PerformClick();
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { _stop = true; }
    }
}
