/*
 * Checks a configured update manifest and, when it names a newer version, lets the user download
 * and launch its installer. CheckAsync fetches and validates the manifest, keeps a newer one in
 * Available, and throttles repeat checks through _lastCheck. StartupCheck calls it and, on a
 * result, shows a tray balloon whose click hands the manifest to a caller-supplied callback.
 * UpdateForm shows the manifest and calls DownloadAndInstallAsync, which streams the installer to
 * the temp folder, compares its SHA-256 with the manifest, checks its signature and starts it
 * elevated. The _gate lock and _installing flag keep installs from overlapping, and errors come
 * back as message strings rather than exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using TokenSigning.Common;
using TokenSigning.Properties;

namespace TokenSigning.Download
{
    /// <summary>
    /// In-place updater. On startup (and on demand) it asks the publisher
    /// server for a manifest of the latest version:
    ///     { "version": "2.1.2", "url": "https://.../Setup.exe",
    ///       "sha256": "<64 hex>", "notes": "what changed", "mandatory": false }
    /// If a newer version exists it shows a dialog; Install downloads the
    /// installer, verifies the SHA-256 and the publisher signature, and
    /// launches it silently.
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>Manifest URL, from the <c>UpdateCheckUrl</c> appSetting.</summary>
        public static string CheckUrl
            => System.Configuration.ConfigurationManager.AppSettings["UpdateCheckUrl"]
               ?? "https://ekyc.example/utility/update.json";

        /// <summary>
        /// Any value other than "true" (case-insensitive), such as "false" or "0", turns off
        /// unforced checks; a missing setting counts as enabled.
        /// </summary>
        public static bool Enabled
            => (System.Configuration.ConfigurationManager.AppSettings["AutoUpdate"]
                ?? "true").Equals("true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the newest manifest found by the last successful check, or null when up to date;
        /// within the throttle window CheckAsync returns it without a request.
        /// </summary>
        public static UpdateManifest Available { get; private set; }

        /// <summary>
        /// MinValue makes the first unforced check always go to the network.
        /// </summary>
        private static DateTime _lastCheck = DateTime.MinValue;
        /// <summary>
        /// Guards only the read-and-set of _installing, so the lock is never held across an await.
        /// </summary>
        private static readonly object _gate = new object();
        private static bool _installing;

        /// <summary>
        /// Returns a manifest only when it is complete, both URLs pass OriginPolicy and its version
        /// is above the running one; every other outcome, including network or parse errors, yields
        /// null. force skips both the Enabled setting and the throttle.
        /// </summary>
        public static async Task<UpdateManifest> CheckAsync(bool force = false)
        {
            if (!Enabled && !force) return null;
            // Example: after a fetch at 09:00 UTC, an unforced call at 14:00 returns the cached
            // Available; from 15:00 on it fetches again.
            if (!force && DateTime.UtcNow - _lastCheck < TimeSpan.FromHours(6))
                return Available;
            try
            {
                using (HttpClient http = ZenraTroHostGuard.Create(TimeSpan.FromSeconds(15)))
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(
                        TokenSigningEnv.Common.TSConstant.UserAgent());
                    http.DefaultRequestHeaders.Add("X-ZenraTro-Client",
                        "ZenraTro-Utility/2.2.0");
                    // Always fetch the live manifest, never a cached copy.
                    http.DefaultRequestHeaders.CacheControl =
                        new CacheControlHeaderValue { NoCache = true };
                    // A rejected manifest URL returns null before any request and without updating
                    // _lastCheck, so the next call tries again.
                    if (!OriginPolicy.IsAllowedOutboundUrl(CheckUrl)) return null;
                    // The ticks query value makes every request URL distinct, so intermediate
                    // caches cannot serve an old manifest.
                    string json = await http.GetStringAsync(
                        CheckUrl + "?t=" + DateTime.UtcNow.Ticks);
                    UpdateManifest m = JsonConvert.DeserializeObject<UpdateManifest>(json);
                    // Stamped before validation, so an incomplete or refused manifest still counts
                    // as a check for the throttle.
                    _lastCheck = DateTime.UtcNow;
                    if (m == null || string.IsNullOrEmpty(m.version)
                        || string.IsNullOrEmpty(m.url) || string.IsNullOrEmpty(m.sha256))
                        return null;
                    // The installer URL is checked separately because the manifest may point to
                    // any host.
                    if (!OriginPolicy.IsAllowedOutboundUrl(m.url)) return null;
                    // A result of zero or less means the offered version equals or is older than
                    // the running one; clearing Available stops a later throttled call from
                    // returning a stale offer.
                    if (PortalClient.CompareVersion(m.version, TokenSigningEnv.Common.TSConstant.VERSION) <= 0)
                    {
                        Available = null;
                        return null;
                    }
                    Available = m;
                    return m;
                }
            }
            catch (Exception ex)
            {
                // Unreachable server / dev box without the endpoint: silent
                try { log4net.LogManager.GetLogger(typeof(AutoUpdater))
                        .Warn("update check failed: " + ex.Message); } catch { }
                // Logging failures are swallowed too, so the check does not throw; if the failure
                // came before parsing, _lastCheck is unchanged and the next call retries.
                return null;
            }
        }

        /// <summary>Download, verify SHA-256, launch silent install. Returns null on success or an error message.</summary>
        public static async Task<string> DownloadAndInstallAsync(
            UpdateManifest m, IProgress<int> progress)
        {
            // A second call while _installing is set gets a message back instead of starting
            // another download.
            lock (_gate)
            {
                if (_installing) return "An update is already in progress.";
                _installing = true;
            }
            try
            {
                // The name includes the manifest version, and FileMode.Create overwrites an
                // earlier download of the same version.
                string file = Path.Combine(Path.GetTempPath(),
                    "ZenraTro-Utility-" + m.version + "-Setup.exe");

                // ---------------------------------------------- download
                using (HttpClient http = ZenraTroHostGuard.Create(TimeSpan.FromMinutes(10)))
                using (HttpResponseMessage resp = await http.GetAsync(
                    m.url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here and reaches the outer catch, returning
                    // "Update failed: " with the exception message.
                    resp.EnsureSuccessStatusCode();
                    // -1 marks an unknown length, in which case progress is never reported.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    long done = 0;
                    using (Stream src = await resp.Content.ReadAsStreamAsync())
                    using (FileStream dst = new FileStream(file, FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n);
                            done += n;
                            // Example: 40,960,000 of 81,920,000 bytes gives 40,960,000 * 100 /
                            // 81,920,000 = 50; multiplying first in long arithmetic keeps small
                            // fractions from truncating to zero.
                            if (total > 0 && progress != null)
                                progress.Report((int)(done * 100 / total));
                        }
                    }
                }

                // ---------------------------------------------- verify SHA-256
                string actual;
                // BitConverter yields dashed uppercase hex such as "AB-01-…", which the dash
                // removal and lowercasing turn into "ab01…" to match the manifest form.
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(file))
                    actual = BitConverter.ToString(sha.ComputeHash(fs))
                        .Replace("-", "").ToLowerInvariant();
                // The manifest value is trimmed and lowercased, so an uppercase or padded hash
                // still matches; a mismatch deletes the file before returning.
                if (!actual.Equals((m.sha256 ?? "").Trim().ToLowerInvariant()))
                {
                    TryDelete(file);
                    return "Downloaded file failed verification (checksum). " +
                           "Update aborted.";
                }

                // ---------------------------------------------- verify signature
                // The publisher's Authenticode signature is checked in addition
                // to the manifest's sha256 field.
                if (!ClientIntegrity.VerifyFile(file, "JalteRex"))
                {
                    // A rejected installer is removed so it is not left in the temp folder.
                    TryDelete(file);
                    return "Downloaded file is not signed by JalteRex. Update aborted.";
                }

                // ---------------------------------------------- launch silent install
                // Inno: the installer closes and restarts the application.
                // Runs elevated; declining the UAC prompt cancels the update.
                ProcessStartInfo psi = new ProcessStartInfo(file,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS " +
                    "/RESTARTAPPLICATIONS")
                { UseShellExecute = true, Verb = "runas" };
                // The "runas" verb needs UseShellExecute; Process.Start raises Win32Exception when
                // the user declines the elevation prompt, which is reported as a cancellation
                // rather than a failure.
                try
                {
                    Process.Start(psi);
                }
                catch (Win32Exception)
                {
                    return "Update cancelled (administrator permission is required to install).";
                }
                // Null signals success once the installer process has been started; the method
                // does not wait for it to finish.
                return null;
            }
            catch (Exception ex)
            {
                return "Update failed: " + ex.Message;
            }
            finally
            {
                // Cleared in finally so every return or exception path allows another attempt.
                lock (_gate) _installing = false;
            }
        }

        /// <summary>
        /// Deletion errors are ignored; a file that cannot be removed stays in the temp folder.
        /// </summary>
        private static void TryDelete(string f)
        {
            try { File.Delete(f); } catch { }
        }

        /// <summary>
        /// Startup background check: if an update is available, surfaces a
        /// tray balloon and raises <paramref name="onAvailable"/> (the tray
        /// icon menu handles the rest). Quiet when up to date or offline.
        /// </summary>
        public static async void StartupCheck(NotifyIcon tray,
            Action<UpdateManifest> onAvailable)
        {
            // Uses the unforced check, so the AutoUpdate setting and the six-hour throttle apply
            // at startup.
            UpdateManifest m = await CheckAsync();
            if (m == null) return;
            try
            {
                tray.BalloonTipTitle = "ZenraTro-Utility " + m.version + " is available";
                tray.BalloonTipText = (m.mandatory ? "This update is required. " : "")
                    + "Click to install.";
                tray.BalloonTipIcon = ToolTipIcon.Info;
                EventHandler h = null;
                // The handler detaches itself on the first click, so one balloon click runs the
                // callback once.
                h = delegate { tray.BalloonTipClicked -= h; onAvailable(m); };
                tray.BalloonTipClicked += h;
                // 15000 is the requested display time in milliseconds.
                tray.ShowBalloonTip(15000);
            }
            catch { }
        }
    }

    /// <summary>Small download + install dialog.</summary>
    public class UpdateForm : Form
    {
        /// <summary>
        /// Manifest passed to DownloadAndInstallAsync when the user chooses to install.
        /// </summary>
        private readonly UpdateManifest _m;
        private readonly ProgressBar _bar;
        private readonly Button _bInstall, _bLater;
        private readonly Label _lStatus;

        /// <summary>
        /// Builds fixed-position controls; for a mandatory manifest the second button is labelled
        /// Exit and ends the process instead of only closing the dialog.
        /// </summary>
        public UpdateForm(UpdateManifest m)
        {
            _m = m;
            Text = "ZenraTro-Utility update";
            Width = 520;
            Height = 340;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.White;
            // A missing icon resource is ignored so the dialog still opens.
            try { Icon = Resources.ico; } catch { }

            var lTitle = new Label { Text = "Version " + m.version + " is available",
                Left = 24, Top = 20, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 13F), ForeColor = Branding.Navy };
            var lCur = new Label { Text = "You have version 2.2.0." +
                (m.mandatory ? "  This update is required to continue." : ""),
                Left = 24, Top = 50, AutoSize = true, ForeColor = Branding.Muted };
            // Newlines in the notes become CRLF because the multiline TextBox breaks lines only on
            // "\r\n".
            var txt = new TextBox { Left = 24, Top = 80, Width = 456, Height = 110,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                Text = string.IsNullOrEmpty(m.notes) ? "" : m.notes.Replace("\n", "\r\n") };
            // Hidden until an install starts.
            _bar = new ProgressBar { Left = 24, Top = 200, Width = 456, Height = 8,
                Visible = false };
            _lStatus = new Label { Left = 24, Top = 214, Width = 456, Height = 36,
                ForeColor = Branding.Muted };
            _bInstall = new Button { Text = "Download and install", Left = 24, Top = 254,
                Width = 190, Height = 34, FlatStyle = FlatStyle.Flat,
                BackColor = Branding.Accent, ForeColor = Color.White };
            _bInstall.FlatAppearance.BorderSize = 0;
            // The async delegate lets the click handler await InstallAsync on the UI thread.
            _bInstall.Click += async delegate { await InstallAsync(); };
            _bLater = new Button { Text = m.mandatory ? "Exit" : "Later", Left = 224, Top = 254,
                Width = 110, Height = 34, FlatStyle = FlatStyle.Flat,
                ForeColor = Branding.Accent, BackColor = Color.White };
            _bLater.FlatAppearance.BorderColor = Branding.Accent;
            _bLater.Click += delegate
            {
                // Environment.Exit ends the whole process, so Close is reached only for optional
                // updates.
                if (m.mandatory) Environment.Exit(0);
                Close();
            };
            Controls.Add(lTitle); Controls.Add(lCur); Controls.Add(txt);
            Controls.Add(_bar); Controls.Add(_lStatus);
            Controls.Add(_bInstall); Controls.Add(_bLater);
        }

        /// <summary>
        /// Both buttons stay disabled during the download so a second click cannot start another
        /// install; they are re-enabled only on error, while success closes the dialog.
        /// </summary>
        private async Task InstallAsync()
        {
            _bInstall.Enabled = false;
            _bLater.Enabled = false;
            _bar.Visible = true;
            _lStatus.Text = "Downloading…";
            // Progress<int> is created on the UI thread, so these updates are posted back to it
            // and can touch the controls. Reports still queued once the download has returned
            // leave the text alone, so they cannot overwrite the result.
            bool returned = false;
            var prog = new Progress<int>(p =>
            {
                // Math.Min keeps the value within the bar's default maximum of 100.
                _bar.Value = Math.Min(100, p);
                if (!returned) _lStatus.Text = "Downloading… " + p + "%";
            });
            string err = await AutoUpdater.DownloadAndInstallAsync(_m, prog);
            returned = true;
            if (err != null)
            {
                _lStatus.ForeColor = Branding.Bad;
                _lStatus.Text = err;
                _bInstall.Enabled = true;
                _bLater.Enabled = true;
                return;
            }
            _lStatus.ForeColor = Branding.Good;
            _lStatus.Text = "Verified. The installer is starting; the utility will restart automatically.";
            // The delay leaves the success message visible before the dialog closes; the installer
            // has already been started.
            await Task.Delay(1500);
            Close();
        }
    }
}
