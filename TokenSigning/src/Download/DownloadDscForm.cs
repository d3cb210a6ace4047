/*
 * A Windows Forms wizard takes a user from application ID and passphrase, through a one-time
 * password, to a certificate download. There are two kinds of certificate: a signing certificate
 * whose key is generated on a detected USB token, and a software-key certificate saved as a PFX
 * file. Each step calls the portal client and the token handler. Enrolment data, per-token policy
 * decisions and any issued-but-unsaved certificate material live in fields that all the steps
 * share. Verification must succeed before the certificate panel is usable; it also starts a
 * ten-minute session that is checked before each issuance. Start over clears all shared state and
 * repeats the portal handshake.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Configuration;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TokenSigning.Download;
using TokenSigning.Token;

namespace TokenSigning.Download
{
    /// <summary>
    /// ZenraTro-Utility: Download a DSC for your ZenraTro application.
    /// </summary>
    public class DownloadDscForm : Form
    {
        #region === Branding ===
        /// <summary>
        /// Shared palette used by the buttons, step bar, status line and token rows; Good and Bad
        /// double as the success and failure colours for status text and list rows.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(20, 80, 122);
        private static readonly Color Accent = Color.FromArgb(0, 120, 212);
        private static readonly Color Bg = Color.FromArgb(243, 246, 250);
        private static readonly Color CardBorder = Color.FromArgb(222, 228, 236);
        private static readonly Color Muted = Color.FromArgb(96, 104, 116);
        private static readonly Color Good = Color.FromArgb(22, 128, 60);
        private static readonly Color Bad = Color.FromArgb(196, 43, 43);

        /// <summary>
        /// Flat button in two styles: primary is filled with the accent colour, secondary is white
        /// with an accent border and accent text. The constructor fixes a 200 by 38 size, which
        /// callers override per button.
        /// </summary>
        private class FlatButton : Button
        {
            public FlatButton(string text, bool primary)
            {
                Text = text;
                Height = 38;
                Width = 200;
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = primary ? 0 : 1;
                FlatAppearance.BorderColor = Accent;
                BackColor = primary ? Accent : Color.White;
                ForeColor = primary ? Color.White : Accent;
                Font = new Font("Segoe UI Semibold", 10f);
                Cursor = Cursors.Hand;
                FlatAppearance.MouseOverBackColor = primary
                    ? Color.FromArgb(0, 100, 180) : Color.FromArgb(235, 244, 252);
                // Flat style does not dim a disabled button by itself, so this handler switches to
                // a grey fill with white text when disabled and restores the style's colours when
                // enabled again.
                EnabledChanged += (s, e) =>
                {
                    BackColor = Enabled ? (primary ? Accent : Color.White) : Color.FromArgb(205, 212, 222);
                    ForeColor = Enabled ? (primary ? Color.White : Accent) : Color.White;
                };
            }
        }
        #endregion

        #region === Portal (read from the app's .config — no hardcoded URLs) ===
        /// <summary>
        /// Address captured when the portal client was last created, in InitAsync or StartOver;
        /// PortalConfigOk compares the live setting against it before each portal action.
        /// </summary>
        private string _portalUrl;
        private PortalClient _portal;
        /// <summary>Reads PortalBaseUrl from the app's .config, refreshed on every call.</summary>
        private static string CurrentPortalUrl()
        {
            // Refreshing the section first makes the next read pick up the file as it is now, so
            // an edit made while the window is open is seen; a failed refresh is ignored and the
            // cached value is used. A missing setting yields an empty string.
            try { ConfigurationManager.RefreshSection("appSettings"); } catch { }   // pick up edits to the config file
            return (ConfigurationManager.AppSettings["PortalBaseUrl"] ?? "").Trim();
        }
        /// <summary>Refuses to run against a portal host that is not on the ZenraTro trust list, and
        /// locks the form when the configured endpoint has changed since it was verified.</summary>
        private bool PortalConfigOk()
        {
            string now = CurrentPortalUrl();
            // The allow-list check runs first, so a refused host is reported even when it matches
            // the captured address.
            if (!TokenSigning.Common.OriginPolicy.IsAllowedOutboundUrl(now))
            {
                Error("Portal address '" + now + "' is not a ZenraTro host. The configured PortalBaseUrl has been refused.");
                LockAll();
                return false;
            }
            // The comparison ignores case, so a change only in letter case does not lock the form;
            // any other difference does, until Start over captures the new value.
            if (!string.Equals(now, _portalUrl, StringComparison.OrdinalIgnoreCase))
            {
                Error("The portal configuration changed while this window was open. Please click Start over.");
                LockAll();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Disables all six step buttons in one statement; Start over turns Detect, Continue and
        /// Resend back on directly and Find after its handshake.
        /// </summary>
        private void LockAll() { _bFind.Enabled = _bVerify.Enabled = _bResend.Enabled = _bScan.Enabled = _bImport.Enabled = _bImportEnc.Enabled = false; }
        /// <summary>
        /// Read once when the form is built, defaulting to AUTO when the setting is absent; unlike
        /// the portal address it is never refreshed, and it is passed unchanged to every
        /// certificate request.
        /// </summary>
        private readonly string _issueMethod = ConfigurationManager.AppSettings["IssueMethod"] ?? "AUTO";
        #endregion

        /// <summary>
        /// One handler instance serves token listing, policy evaluation, CSR generation and import;
        /// several of these calls run on thread-pool threads through Task.Run.
        /// </summary>
        private readonly TokenSigningHandler _handler = new TokenSigningHandler();
        /// <summary>
        /// DateTime.MinValue marks that no session is running; SessionSecondsLeft returns 0 for it.
        /// </summary>
        private DateTime _sessionStart = DateTime.MinValue;
        private const int SessionMinutes = 10;
        /// <summary>
        /// Windows Forms timer, so Tick runs on the UI thread and may touch controls directly; it
        /// only refreshes the countdown and expires the session.
        /// </summary>
        private readonly Timer _sessionTimer = new Timer { Interval = 1000 };
        private Label _lSession;

        /// <summary>
        /// Credentials typed at step 1 stay in memory and are sent again with OTP verification,
        /// each status check and each certificate request.
        /// </summary>
        private string _appId;
        private string _passphrase;
        /// <summary>
        /// Enrolment record returned by OTP verification; its fields drive the summary, which
        /// certificates are needed, the distinguished name and the issuance parameters.
        /// </summary>
        private JObject _enrolment;

        // UI
        private Panel _card, _pCreds, _pOtp, _pCert, _pDone, _stepBar;
        /// <summary>
        /// Index 0 to 3 matches the steps Verify, OTP, Token and Done; Show recolours them
        /// according to the visible panel.
        /// </summary>
        private Label[] _stepDots = new Label[4], _stepLabels = new Label[4];
        private TextBox _tAppId, _tPass, _tOtp;
        private FlatButton _bFind, _bVerify, _bResend, _bScan, _bImport, _bImportEnc, _bClose;
        private Label _lStatus, _lUtility, _lCertSummary, _lTokenMsg, _lSignStatus, _lEncStatus, _lDone;
        private ListView _lvTokens;
        private ProgressBar _prog;
        private LinkLabel _lnkRestart, _lnkHaveOtp;
        private FlatButton _bAnother;

        // flow state
        private bool _needSign, _needEnc, _signDone, _encDone, _locked;
        /// <summary>
        /// When set, the single software certificate goes through the encryption button but is
        /// requested as Signing, and the token controls are hidden.
        /// </summary>
        private bool _softSigning;          // Class2DocSigner / admin - single Document Signer cert, no USB token
        private string _encPfxPath;         // where the encryption PFX was saved (shown in the summary)
        // Issued-but-not-yet-imported material: the CA release is single-use, so if the USB
        // import fails after the certificate was issued we must re-import from these instead of
        // asking the CA again (which can no longer re-release).
        private string _pendSignCert, _pendSignChain, _pendSignSerial, _pendSignDll;
        /// <summary>
        /// Set only after the CA returns a fresh, not reissued, certificate and cleared only after
        /// the PFX is written, so a save failure leaves them for the next click.
        /// </summary>
        private string _pendEncCert, _pendEncChain;
        private string _pendEncKeyId;      // software-key escrow id — needed for the encryption PFX
        // OTP resend cooldown (seconds left)
        private int _resendSecondsLeft;
        /// <summary>
        /// Resend countdown: StartResendCooldown sets the seconds, and ResendTick lowers them once
        /// per second until the button is re-enabled.
        /// </summary>
        private const int ResendCooldownSeconds = 60;
        private readonly Timer _resendTimer = new Timer { Interval = 1000 };

        // Find DSC cooldown (seconds left)
        private int _findSecondsLeft;
        /// <summary>
        /// Counts down the Find button after the portal throttles an OTP request for an application
        /// ID with no OTP recorded here; FindTick repeats the wait in the status line each second.
        /// </summary>
        private readonly Timer _findTimer = new Timer { Interval = 1000 };

        private string _otpSentForAppId;                    // appId for which OTP was sent this session

        // USB token rows
        private List<TkInfo> _allowedTokens = new List<TkInfo>();
        // Per-token policy decision, re-used at issuance so the audited fields match the grid.
        private Dictionary<string, TokenPolicy.Decision> _decisions = new Dictionary<string, TokenPolicy.Decision>();

        /// <summary>
        /// Builds the whole window in code: a header with History and Start over, the four-step bar
        /// with the session label, a bordered card holding the four step panels, and the status and
        /// progress controls. Portal contact waits for the Load event.
        /// </summary>
        public DownloadDscForm()
        {
            Text = "ZenraTro-Utility — Download DSC";
            // Fixed 760 by 700 window with no maximise; the card, status and progress positions
            // below are absolute pixel values that assume this size.
            Width = 760; Height = 700;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = Bg;
            // A missing or unloadable icon resource is ignored and the default icon stays.
            try { this.Icon = TokenSigning.Properties.Resources.ico; } catch { }

            // Header + wizard steps
            Label util;
            // The branding helper also hands back the utility label through the out parameter, so
            // InitAsync can later recolour it and show the build text.
            var header = TokenSigning.Download.Branding.Header("Download DSC", out util, Width);
            _lUtility = util;
            _lUtility.Text = "ZenraTro Utility";

            // View history and Start over live in the header on every step
            var actions = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            var lnkHistory = new LinkLabel
            {
                Text = "History", AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), LinkColor = Accent,
                ActiveLinkColor = Navy, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 0, 10, 0)
            };
            // A history window that fails to open reports its message in the status line instead
            // of throwing out of the click handler.
            lnkHistory.LinkClicked += (s, e) => { try { new DownloadHistoryForm().Show(this); } catch (Exception ex) { Error(ex.Message); } };
            var sep = new Label { Text = "|", AutoSize = true, ForeColor = CardBorder, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 0, 10, 0) };
            _lnkRestart = new LinkLabel
            {
                Text = "Start over", AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), LinkColor = Accent,
                ActiveLinkColor = Navy, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0)
            };
            _lnkRestart.LinkClicked += (s, e) => StartOver();
            actions.Controls.Add(lnkHistory);
            actions.Controls.Add(sep);
            actions.Controls.Add(_lnkRestart);
            header.Controls.Add(actions);
            // Right-aligns the link group 28 px from the header edge and centres it vertically, 2
            // px higher; the resize handler repeats only the horizontal part.
            actions.Left = header.Width - actions.Width - 28;
            actions.Top = (header.Height - actions.Height) / 2 - 2;
            header.Resize += (s, e) => actions.Left = header.Width - actions.Width - 28;

            _stepBar = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Bg };
            string[] steps = { "Verify", "OTP", "Token", "Done" };
            for (int i = 0; i < 4; i++)
            {
                // Steps sit 165 px apart starting at 60, so the dots are at x 60, 225, 390 and
                // 555. Each connector starts at x+100 and is 56 px wide: the first runs from 160
                // to 216, ending 9 px before the next dot.
                int x = 60 + i * 165;
                var dot = new Label
                {
                    Left = x, Top = 18, Width = 28, Height = 28, Text = (i + 1).ToString(),
                    TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 10f),
                    ForeColor = Color.White, BackColor = CardBorder
                };
                dot.Paint += (s, e) =>
                {
                };
                var lab = new Label { Left = x + 36, Top = 22, AutoSize = true, Text = steps[i], ForeColor = Muted };
                // Only the first three steps get a connector, since the last step has nothing to
                // its right.
                if (i < 3)
                    _stepBar.Controls.Add(new Label { Left = x + 100, Top = 31, Width = 56, Height = 2, BackColor = CardBorder });
                _stepDots[i] = dot; _stepLabels[i] = lab;
                _stepBar.Controls.Add(dot); _stepBar.Controls.Add(lab);
            }

            // 10-minute download session countdown — shown at the right on every step
            _lSession = new Label { AutoSize = true, ForeColor = Muted, Font = new Font("Segoe UI", 9f), Top = 24, Visible = false };
            _stepBar.Controls.Add(_lSession);
            // The same handler is also called directly by StartSession, so the label is filled
            // before the first tick.
            _sessionTimer.Tick += SessionTick;

            // Card
            _card = new Panel
            {
                Left = 28, Top = 150, Width = 688, Height = 420, BackColor = Color.White
            };
            // Draws a one-pixel border inside the card; subtracting 1 keeps the right and bottom
            // edges inside the client area.
            _card.Paint += (s, e) =>
            {
                using (var pen = new Pen(CardBorder))
                    e.Graphics.DrawRectangle(pen, 0, 0, _card.Width - 1, _card.Height - 1);
            };

            // All four panels fill the card and start hidden; Show makes exactly one of them
            // visible.
            _pCreds = BuildCredsPanel();
            _pOtp = BuildOtpPanel();
            _pCert = BuildCertPanel();
            _pDone = BuildDonePanel();
            _card.Controls.Add(_pCreds); _card.Controls.Add(_pOtp); _card.Controls.Add(_pCert); _card.Controls.Add(_pDone);

            // Vertical layout: the card covers y 150 to 570, the 4 px marquee bar sits at 574 to
            // 578, and the status text starts at 582; the upgrade link later takes the status
            // label's place.
            _lStatus = new Label { Left = 28, Top = 582, Width = 690, Height = 40, ForeColor = Bad, AutoEllipsis = true };

            _prog = new ProgressBar { Left = 28, Top = 574, Width = 690, Height = 4, Style = ProgressBarStyle.Marquee, Visible = false };

            Controls.Add(_card);
            Controls.Add(_lStatus);
            Controls.Add(_prog);
            Controls.Add(_stepBar);
            Controls.Add(header);
            Controls.Add(TokenSigning.Download.Branding.Footer());

            // Shows step 1 and paints the step bar before the window first appears.
            Show(_pCreds);

            _resendTimer.Tick += ResendTick;
            _findTimer.Tick += FindTick;
            // The portal handshake runs when the form loads rather than in the constructor, so the
            // window already exists when messages are written into it.
            Load += async (s, e) => await InitAsync();
        }

        #region === Panel builders ===
        /// <summary>
        /// Each step panel fills the card with 28 px padding and starts hidden.
        /// </summary>
        private Panel NewPanel()
        {
            return new Panel { Dock = DockStyle.Fill, Padding = new Padding(28), Visible = false, BackColor = Color.White };
        }
        /// <summary>
        /// Body text line at x 28, 630 px wide and a fixed 22 px high; muted selects the grey hint
        /// colour.
        /// </summary>
        private Label L(string t, int y, bool muted = false)
        {
            return new Label
            {
                Text = t, Left = 28, Top = y, Width = 630, AutoSize = false, Height = 22,
                ForeColor = muted ? Muted : Color.FromArgb(30, 34, 40)
            };
        }
        /// <summary>
        /// Field caption, upper-cased with invariant rules and drawn small and grey above an input.
        /// </summary>
        private Label Cap(string t, int y)
        {
            return new Label
            {
                Text = t.ToUpperInvariant(), Left = 28, Top = y, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = Muted
            };
        }
        /// <summary>
        /// Input box at x 28, 320 px wide; pwd masks typed characters with the system password
        /// character.
        /// </summary>
        private TextBox T(int y, bool pwd = false)
        {
            return new TextBox
            {
                Left = 28, Top = y, Width = 320, Height = 30, UseSystemPasswordChar = pwd,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11f)
            };
        }

        /// <summary>
        /// Step 1 panel: application ID, passphrase, the Find button, and a normally hidden link
        /// for entering an OTP that was already sent.
        /// </summary>
        private Panel BuildCredsPanel()
        {
            var p = NewPanel();
            p.Controls.Add(new Label
            {
                Text = "Verify your request", Left = 28, Top = 24, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 13f), ForeColor = Navy
            });
            p.Controls.Add(L("Enter the Application ID generated during enrolment and the passphrase you created.", 56, true));
            p.Controls.Add(Cap("Application ID", 104));
            _tAppId = T(126); p.Controls.Add(_tAppId);
            p.Controls.Add(Cap("Passphrase", 176));
            _tPass = T(198, true); p.Controls.Add(_tPass);
            _bFind = new FlatButton("Find DSC", true) { Left = 28, Top = 256 };
            // Async lambda, so the click handler returns to the message loop while FindAsync
            // awaits the portal.
            _bFind.Click += async (s, e) => await FindAsync();
            p.Controls.Add(_bFind);
            _lnkHaveOtp = new LinkLabel
            {
                Text = "Already received an OTP? Enter it", Left = 28, Top = 304, AutoSize = true,
                LinkColor = Accent, ActiveLinkColor = Navy, LinkBehavior = LinkBehavior.HoverUnderline, Visible = false
            };
            _lnkHaveOtp.LinkClicked += (s, e) =>
            {
                // An OTP/PIN was issued to this application recently — let the customer type it
                // WITHOUT asking the portal for another one. Sending a fresh OTP here is what
                // used to produce "different OTP every time".
                _appId = _tAppId.Text.Trim(); _passphrase = _tPass.Text;
                // Recording the application ID as the one with an OTP means a later throttled Find
                // for it goes straight to the OTP panel.
                _otpSentForAppId = _appId;
                HideHaveOtpLink();
                _tOtp.Text = "";
                Show(_pOtp);
                Info("Enter the OTP you already received.");
                // Resend stays blocked at least as long as the Find cooldown still has to run;
                // with the Find cooldown already at zero, Math.Max gives 1 s.
                StartResendCooldown(Math.Max(_findSecondsLeft, 1));
            };
            p.Controls.Add(_lnkHaveOtp);
            return p;
        }

        /// <summary>
        /// Step 2 panel: an OTP box limited to 6 characters, plus Continue and Resend.
        /// </summary>
        private Panel BuildOtpPanel()
        {
            var p = NewPanel();
            p.Controls.Add(new Label
            {
                Text = "One-time password", Left = 28, Top = 24, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 13f), ForeColor = Navy
            });
            p.Controls.Add(L("An OTP has been sent to your registered mobile number (or enter your PIN).", 56, true));
            p.Controls.Add(Cap("OTP / PIN", 104));
            // MaxLength 6, together with the minimum of 4 checked in VerifyAsync, gives the
            // accepted range of 4 to 6 characters.
            _tOtp = T(126); _tOtp.MaxLength = 6; _tOtp.Width = 160;
            _tOtp.Font = new Font("Segoe UI Semibold", 14f);
            p.Controls.Add(_tOtp);
            _bVerify = new FlatButton("Continue", true) { Left = 28, Top = 184 };
            _bVerify.Click += async (s, e) => await VerifyAsync();
            p.Controls.Add(_bVerify);
            _bResend = new FlatButton("Resend OTP", false) { Left = 240, Top = 184, Width = 150 };
            _bResend.Click += async (s, e) => await ResendAsync();
            p.Controls.Add(_bResend);
            return p;
        }

        /// <summary>
        /// Step 3 panel: certificate summary, token detection, the token list, and the two download
        /// buttons with their status labels.
        /// </summary>
        private Panel BuildCertPanel()
        {
            var p = NewPanel();
            p.Controls.Add(new Label
            {
                Text = "Certificate & token", Left = 28, Top = 18, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 13f), ForeColor = Navy
            });
            _lCertSummary = new Label { Left = 28, Top = 48, Width = 630, Height = 84, ForeColor = Color.FromArgb(30, 34, 40), Font = new Font("Segoe UI", 9.5f) };
            p.Controls.Add(_lCertSummary);

            _bScan = new FlatButton("Detect USB token", false) { Left = 28, Top = 138, Width = 180 };
            _bScan.Click += async (s, e) => await ScanAsync();
            p.Controls.Add(_bScan);

            _lvTokens = new ListView
            {
                Left = 28, Top = 186, Width = 630, Height = 100, View = View.Details,
                FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                MultiSelect = false, BorderStyle = BorderStyle.FixedSingle
            };
            // Column 0 carries the allowed or refused mark; token name, serial and policy reason
            // follow.
            _lvTokens.Columns.Add("", 28);
            _lvTokens.Columns.Add("Token", 170);
            _lvTokens.Columns.Add("Serial", 150);
            _lvTokens.Columns.Add("Status", 270);
            // Selection changes recompute the download buttons, because the signing button needs
            // exactly one allowed token selected.
            _lvTokens.SelectedIndexChanged += (s, e) => UpdateImportEnabled();
            p.Controls.Add(_lvTokens);

            _lTokenMsg = new Label { Left = 28, Top = 290, Width = 630, Height = 20, ForeColor = Muted, Font = new Font("Segoe UI", 9f) };
            p.Controls.Add(_lTokenMsg);

            // Both download buttons start at the same position; VerifyAsync moves the encryption
            // one 46 px lower when both certificates are needed, and hides whichever is not
            // needed.
            _bImport = new FlatButton("Download Signing certificate", true) { Left = 28, Top = 316, Width = 250, Enabled = false };
            _bImport.Click += async (s, e) => await ImportSigningAsync();
            p.Controls.Add(_bImport);
            _lSignStatus = new Label { Left = 286, Top = 325, AutoSize = true, ForeColor = Muted };
            p.Controls.Add(_lSignStatus);

            _bImportEnc = new FlatButton("Download Encryption certificate", true) { Left = 28, Top = 316, Width = 250, Enabled = false, Visible = false };
            _bImportEnc.Click += async (s, e) => await ImportEncryptionAsync();
            p.Controls.Add(_bImportEnc);
            _lEncStatus = new Label { Left = 286, Top = 325, AutoSize = true, ForeColor = Muted, Visible = false };
            p.Controls.Add(_lEncStatus);

            return p;
        }

        /// <summary>
        /// Step 4 panel: success mark, the summary text filled by FinishIfComplete, and buttons to
        /// restart or close.
        /// </summary>
        private Panel BuildDonePanel()
        {
            var p = NewPanel();
            var icon = new Label
            {
                Text = "✔", Left = 28, Top = 28, Width = 56, Height = 56,
                Font = new Font("Segoe UI", 30f), ForeColor = Good
            };
            p.Controls.Add(icon);
            p.Controls.Add(new Label
            {
                Text = "Certificate imported", Left = 92, Top = 36, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 15f), ForeColor = Navy
            });
            _lDone = new Label
            {
                Left = 28, Top = 104, Width = 630, Height = 90,
                Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(30, 34, 40)
            };
            p.Controls.Add(_lDone);
            _bAnother = new FlatButton("Download another DSC", false) { Left = 28, Top = 210, Width = 220 };
            _bAnother.Click += (s, e) => StartOver();
            p.Controls.Add(_bAnother);
            _bClose = new FlatButton("Close", true) { Left = 262, Top = 210, Width = 140 };
            _bClose.Click += (s, e) => Close();
            p.Controls.Add(_bClose);
            return p;
        }
        #endregion

        #region === Step control ===
        /// <summary>
        /// Shows only the given panel and recolours the step bar; any panel other than the first
        /// three maps to index 3. For example, the certificate panel gives idx 2: dots 0 and 1 turn
        /// green, dot 2 accent and dot 3 border grey, and only label 2 is bold navy.
        /// </summary>
        private void Show(Panel p)
        {
            Panel[] ps = { _pCreds, _pOtp, _pCert, _pDone };
            foreach (var panel in ps) panel.Visible = panel == p;

            int idx = p == _pCreds ? 0 : p == _pOtp ? 1 : p == _pCert ? 2 : 3;
            for (int i = 0; i < 4; i++)
            {
                _stepDots[i].BackColor = i < idx ? Good : (i == idx ? Accent : CardBorder);
                _stepLabels[i].ForeColor = i == idx ? Navy : Muted;
                _stepLabels[i].Font = new Font("Segoe UI", 10f, i == idx ? FontStyle.Bold : FontStyle.Regular);
            }
            // Clears the status line, so callers must write Info or Error after Show, not before,
            // or the message is lost.
            _lStatus.Text = "";
        }

        private bool _upgradeLocked;   // hard-stop locked + update prompt visible
        private bool _integrityFailed; // the integrity check failed at load; Start over stays off too
        /// <summary>
        /// Puts the form into the upgrade lock. Five step buttons are disabled, and the upgrade
        /// flag makes later finally blocks and timers keep Find, Continue and Resend off. Start
        /// over is refused from then on.
        /// </summary>
        private void ShowUpgradeRequired(PortalClient.UpgradeRequiredException up)
        {
            _upgradeLocked = true;
            foreach (var b in new[] { _bFind, _bVerify, _bResend, _bScan, _bImport })
                if (b != null)
                    b.Enabled = false;
            var link = new LinkLabel
            {
                Left = 28, Top = 582, Width = 690, Height = 40,
                Font = new Font("Segoe UI Semibold", 10f),
                LinkColor = Accent
            };
            string prefix = "Update required: ZenraTro Utility " + up.MinVersion + " or later. ";
            // Without a download URL, the text asks the user to fetch the latest version from the
            // portal; with one, the trailing phrase becomes the link.
            link.Text = prefix + (string.IsNullOrEmpty(up.DownloadUrl) ? "Please download the latest version from the ZenraTro portal." : "Download the latest version");
            link.LinkClicked += async (s, e) =>
            {
                // A click runs an update check and opens the update dialog only when the check
                // returns a result.
                var m = await AutoUpdater.CheckAsync(true);
                if (m != null)
                    new UpdateForm(m).ShowDialog(this);
            };
            if (!string.IsNullOrEmpty(up.DownloadUrl))
            {
                // The link area spans from the end of the prefix to the end of the text, so only
                // the trailing phrase is clickable.
                link.LinkArea = new LinkArea(prefix.Length, link.Text.Length - prefix.Length);
                // Opens the URL through the shell; any failure to start it is ignored.
                link.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(up.DownloadUrl); } catch { } };
            }
            else
                link.LinkArea = new LinkArea(0, 0);
            // The link takes the status label's exact bounds, so the label is hidden and the link
            // is brought to the front in its place.
            _lStatus.Visible = false;
            Controls.Add(link);
            link.BringToFront();
        }
        /// <summary>
        /// Resets all flow state, clears inputs and labels, returns to step 1, then creates a new
        /// portal client for the currently configured address. It is async void because it is
        /// called from link and button click handlers.
        /// </summary>
        private async void StartOver()
        {
            // Quiet no-op while busy; suppressed after upgrade or a failed integrity check the app
            // must not be used at all.
            if (_prog.Visible) return;
            if (_upgradeLocked || _integrityFailed)
                return;

            // Dropping the pending material here means a certificate released but not yet imported
            // or saved can no longer be retried from this window.
            _appId = null; _passphrase = null; _enrolment = null;
            _pendSignCert = _pendSignChain = _pendSignSerial = _pendSignDll = null;
            _pendEncCert = _pendEncChain = _pendEncKeyId = null;
            _encPfxPath = null;
            _sessionTimer.Stop(); _sessionStart = DateTime.MinValue;
            _lSession.Visible = false;
            _allowedTokens.Clear();
            _decisions.Clear();
            _lvTokens.Items.Clear();
            _needSign = _needEnc = _signDone = _encDone = _locked = false;
            _tAppId.Text = ""; _tPass.Text = ""; _tOtp.Text = "";
            _resendTimer.Stop(); _resendSecondsLeft = 0; _bResend.Text = "Resend OTP";
            _findTimer.Stop(); _findSecondsLeft = 0; _bFind.Text = "Find DSC";
            _otpSentForAppId = null;
            HideHaveOtpLink();
            _lCertSummary.Text = "";
            _lTokenMsg.Text = "";
            _lSignStatus.Text = ""; _lEncStatus.Text = ""; _lDone.Text = "";
            _lSignStatus.ForeColor = Muted; _lEncStatus.ForeColor = Muted;
            _bImport.Enabled = false; _bImportEnc.Enabled = false;
            _bScan.Enabled = true; _bVerify.Enabled = true; _bResend.Enabled = true;
            _softSigning = false;
            // Token controls are shown again because VerifyAsync hides them for software-only
            // signing.
            _bScan.Visible = _lvTokens.Visible = _lTokenMsg.Visible = true;
            _bImportEnc.Text = "Download Encryption certificate";

            Show(_pCreds);
            // Find stays off until InitAsync on the new client succeeds, so no OTP request goes to
            // a client that has not completed its handshake.
            _bFind.Enabled = false;                 // until the portal re-handshakes
            Info("Starting over…");

            // pick up any endpoint change and re-handshake
            _portalUrl = CurrentPortalUrl();
            try
            {
                _portal = new PortalClient(_portalUrl);
                await _portal.InitAsync();
                _bFind.Enabled = true;
                _lStatus.Text = "";
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                Error("Cannot reach the ZenraTro portal: " + ex.Message);
            }
            // Focus returns to the application ID box whether or not the handshake succeeded.
            _tAppId.Focus();
        }
        /// <summary>
        /// Starts or restarts the resend countdown, raising values below 1 to 1. For example, the
        /// default 60 shows "Resend OTP (60s)", and ResendTick re-enables the button after 60 ticks
        /// of 1 s.
        /// </summary>
        private void StartResendCooldown(int seconds = ResendCooldownSeconds)
        {
            _resendSecondsLeft = Math.Max(1, seconds);
            _bResend.Enabled = false;
            _bResend.Text = "Resend OTP (" + _resendSecondsLeft + "s)";
            // Stopping before starting restarts the interval, so the first tick comes a full
            // second after this call.
            _resendTimer.Stop();
            _resendTimer.Start();
        }
        private void ResendTick(object sender, EventArgs e)
        {
            _resendSecondsLeft--;
            if (_resendSecondsLeft <= 0)
            {
                _resendTimer.Stop();
                _bResend.Text = "Resend OTP";
                // The button is re-enabled only while the OTP panel is showing and the upgrade
                // lock is not set.
                _bResend.Enabled = _pOtp.Visible && !_upgradeLocked;
                return;
            }
            _bResend.Text = "Resend OTP (" + _resendSecondsLeft + "s)";
        }

        private void HideHaveOtpLink()
        {
            if (_lnkHaveOtp != null)
                _lnkHaveOtp.Visible = false;
        }

        /// <summary>
        /// Disables Find for the given number of seconds, at least 1; FindTick counts down and
        /// clears the message at zero.
        /// </summary>
        private void StartFindCooldown(int seconds)
        {
            _findSecondsLeft = Math.Max(1, seconds);
            _bFind.Enabled = false;
            _bFind.Text = "Find DSC (" + _findSecondsLeft + "s)";
            _findTimer.Stop();
            _findTimer.Start();
        }

        private void FindTick(object sender, EventArgs e)
        {
            _findSecondsLeft--;
            if (_findSecondsLeft <= 0)
            {
                _findTimer.Stop();
                _bFind.Text = "Find DSC";
                // Find comes back unless the upgrade lock is set, and the hint link is hidden
                // because the throttle window has ended.
                _bFind.Enabled = !_upgradeLocked;
                _lStatus.Text = "";
                HideHaveOtpLink();
                return;
            }
            _bFind.Text = "Find DSC (" + _findSecondsLeft + "s)";
            // Each tick rewrites the status line with the remaining wait, replacing any other
            // message while the cooldown runs.
            Error("Please wait " + _findSecondsLeft + " s before requesting another OTP.");
        }
        /// <summary>
        /// Recomputes both download buttons from the flow flags. Signing needs one allowed token
        /// selected, and encryption opens only once signing is done when both are needed. For
        /// example, type Both with signing already issued gives _signDone true, so encryption is
        /// enabled without any token.
        /// </summary>
        private void UpdateImportEnabled()
        {
            // Rows for refused tokens have no Tag, so selecting one leaves this false.
            bool one = _lvTokens.SelectedItems.Count == 1 && _lvTokens.SelectedItems[0].Tag is TokenSigning.Token.TkInfo;
            _bImport.Enabled = !_locked && one && _needSign && !_signDone;
            _bImportEnc.Enabled = !_locked && _needEnc && !_encDone && (!_needSign || _signDone);
            // Signing cert already issued but not yet imported onto the token
            if (_pendSignCert != null && !_locked)
                _bImport.Enabled = one;
            // Interim encryption cert that failed to save as PFX after the CA release was consumed
            if (_pendEncCert != null && !_locked)
                _bImportEnc.Enabled = true;
        }

        /// <summary>
        /// Progress bar visibility doubles as the busy flag; StartOver checks it to ignore restarts
        /// during an operation.
        /// </summary>
        private void Busy(bool on)
        {
            _prog.Visible = on;
            UseWaitCursor = on;                 // shows the wait pointer while busy
        }
        /// <summary>
        /// Both helpers write the single status line; Error uses the failure colour and Info the
        /// success colour.
        /// </summary>
        private void Error(string m) { _lStatus.ForeColor = Bad; _lStatus.Text = m; }
        private void Info(string m) { _lStatus.ForeColor = Good; _lStatus.Text = m; }
        #endregion

        #region === Initialization ===
        /// <summary>
        /// Runs once on Load. It shows the build text, captures the portal address and runs the
        /// integrity check, then creates the portal client and performs its handshake. Each failure
        /// disables Find and leaves a message.
        /// </summary>
        private async Task InitAsync()
        {
            _lUtility.ForeColor = Good;
            _lUtility.Text = "ZenraTro Utility v2.2.0 (built-in download)";
            _portalUrl = CurrentPortalUrl();

            // An integrity failure stops here before any portal contact and sets the flag that
            // also makes Start over do nothing.
            if (!ClientIntegrity.IsGenuine())
            {
                Error("This copy of ZenraTro-Utility failed its integrity check (" + ClientIntegrity.LastReason + "). Please reinstall it from the ZenraTro portal.");
                _bFind.Enabled = false;
                _integrityFailed = true;
                return;
            }

            // An InvalidOperationException from the client constructor is shown with its own
            // message and stops initialisation.
            try { _portal = new PortalClient(_portalUrl); }
            catch (InvalidOperationException ex) { Error(ex.Message); _bFind.Enabled = false; return; }

            try
            {
                await _portal.InitAsync();
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                // On this path Find stays disabled, as ShowUpgradeRequired left it.
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                Error("Cannot reach the ZenraTro portal: " + ex.Message);
                _bFind.Enabled = false;
                // When the client recorded diagnostic text, it is shown in a warning dialog titled
                // with the configured address.
                if (!string.IsNullOrEmpty(PortalClient.LastDiagnostic))
                    MessageBox.Show(PortalClient.LastDiagnostic, "Portal diagnostic (" + _portalUrl + ")", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Logging is wrapped so that a logger problem cannot surface from the Load
                // handler.
                try { log4net.LogManager.GetLogger(typeof(DownloadDscForm)).Error("DownloadDSC portal init failed: " + ex.Message + " :: " + PortalClient.LastDiagnostic); } catch { }
            }
        }
        #endregion

        #region === Step 1: verify application and send OTP ===
        /// <summary>
        /// Step 1: checks the address, requires both fields and asks the portal to send an OTP.
        /// Success moves to the OTP panel and starts the resend cooldown. Known error codes get
        /// their own messages. A throttled reply either reuses the earlier OTP or starts a Find
        /// cooldown.
        /// </summary>
        private async Task FindAsync()
        {
            if (!PortalConfigOk()) return;            // bail before touching OTP logic
            _appId = _tAppId.Text.Trim();
            _passphrase = _tPass.Text;
            // The passphrase is not trimmed, so surrounding spaces are sent as typed; only the
            // application ID is trimmed.
            if (_appId.Length == 0 || _passphrase.Length == 0) { Error("Application ID and passphrase are required."); return; }

            Busy(true); _bFind.Enabled = false;
            try
            {
                var res = await _portal.SendOtpAsync(_appId, _passphrase);
                if (!res.success)
                {
                    if (res.errorCode == "PASSPHRASE_NOT_SET")
                    {
                        Error("Passphrase not set. Please log in to your eKYC account and set your passphrase.");
                        return;
                    }
                    if (res.errorCode == "PASSPHRASE_INVALID")
                    {
                        Error("Incorrect passphrase. Please check and try again.");
                        _tPass.Focus(); _tPass.SelectAll();
                        return;
                    }
                    if (res.errorCode == "PASSPHRASE_LOCKED")
                    {
                        Error("Too many incorrect attempts. Please wait a few minutes and try again.");
                        return;
                    }
                    // OTP was already sent recently (throttled): accept existing OTP
                    if (res.retryAfter > 0 && _otpSentForAppId == _appId)
                    {
                        _tOtp.Text = "";
                        Show(_pOtp);
                        Info("An OTP was already sent to your registered mobile. Enter it below, or resend after " + res.retryAfter + " s.");
                        // Resend waits at least the full 60 s: a retryAfter of 45 still gives 60,
                        // and one of 90 gives 90.
                        StartResendCooldown(Math.Max(res.retryAfter, ResendCooldownSeconds));
                        return;
                    }
                    // Throttled for an application ID with no OTP recorded in this window: Find
                    // pauses for the portal's wait, and the link lets the user type an OTP they
                    // already hold.
                    if (res.retryAfter > 0)
                    {
                        Error("Please wait " + res.retryAfter + " s before requesting another OTP.");
                        StartFindCooldown(res.retryAfter);
                        _lnkHaveOtp.Visible = true;
                        return;
                    }
                    // Any other failure shows the portal's message, or a generic one when it is
                    // empty.
                    Error(string.IsNullOrEmpty(res.message) ? "Unable to send OTP." : res.message);
                    return;
                }
                // Remembered so that a later throttled Find for the same ID is treated as an OTP
                // already sent.
                _otpSentForAppId = _appId;
                _tOtp.Text = "";
                Show(_pOtp);
                Info("OTP sent.");
                StartResendCooldown();
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }
            finally
            {
                Busy(false);
                // Find is re-enabled only when no Find cooldown is running; otherwise FindTick
                // turns it back on at zero.
                if (_findSecondsLeft <= 0)
                    _bFind.Enabled = !_upgradeLocked;
            }
        }

        /// <summary>
        /// Requests another OTP with the stored credentials and refuses locally while the resend
        /// countdown runs. Success restarts the full cooldown, a throttle starts one of the
        /// portal's length, and any other failure re-enables the button at once.
        /// </summary>
        private async Task ResendAsync()
        {
            if (!PortalConfigOk()) return;
            // Refuse while the local resend cooldown is still running.
            if (_resendSecondsLeft > 0)
            {
                Error("Please wait " + _resendSecondsLeft + " s before requesting another OTP.");
                return;
            }

            Busy(true); _bResend.Enabled = false;
            try
            {
                var r = await _portal.ResendOtpAsync(_appId, _passphrase);
                if (r.success)
                {
                    Info("OTP resent.");
                    StartResendCooldown();
                }
                else if (r.retryAfter > 0)
                {
                    Error("Please wait " + r.retryAfter + " s before requesting another OTP.");
                    StartResendCooldown(r.retryAfter);
                }
                else { Error(r.message); _bResend.Enabled = true; }
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex) { Error(ex.Message); _bResend.Enabled = true; }
            finally { Busy(false); }
        }
        #endregion

        #region === Step 2: verify OTP ===
        /// <summary>
        /// Step 2: sends the OTP, stores the enrolment record and starts the ten-minute session. It
        /// then decides from the record which certificates are needed and which are already issued,
        /// before showing the certificate panel.
        /// </summary>
        private async Task VerifyAsync()
        {
            if (!PortalConfigOk()) return;
            string otp = _tOtp.Text.Trim();
            // Fewer than 4 characters are refused locally, and MaxLength caps input at 6.
            if (otp.Length < 4) { Error("Enter the 4–6 digit OTP / PIN."); return; }

            Busy(true); _bVerify.Enabled = false;
            try
            {
                _enrolment = await _portal.VerifyAsync(_appId, _passphrase, otp);
                // The session starts as soon as verification returns, before the record is
                // examined, so the countdown also runs when the record turns out to be already
                // downloaded.
                StartSession();
                var j = _enrolment;
                // Missing enrolment fields appear as empty text: Value<string> gives null for an
                // absent key, and string concatenation treats null as empty.
                _lCertSummary.Text = "Name: " + j.Value<string>("common_name") + "\r\n" +
                    "Class / Type: " + j.Value<string>("certification_class") + " / " + j.Value<string>("certification_type") + "\r\n" +
                    "Validity: " + j.Value<string>("validity") + " year(s)\r\n" +
                    "Location: " + j.Value<string>("city") + ", " + j.Value<string>("state") + " " + j.Value<string>("postal_code") + "\r\n" +
                    "Email: " + j.Value<string>("email");

                // How many certificates this application needs, and what the portal has already issued.
                string type = j.Value<string>("type") ?? "";                         // "Encryption" | "Signature" | "Both"
                string eClass = j.Value<string>("certification_class") ?? "";       // Class3DocSigner (→ Signature) | Class2DocSigner (Document Signer, → Signing)
                string tokenType = j.Value<string>("token_type") ?? "";             // "usb_token" | "key_file" | "Both"
                string isAuth = j.Value<string>("is_authoriser") ?? "";            // "1" = authoriser
                bool downloaded = (j.Value<string>("cert_downloaded") ?? "") == "1";

                // An application already marked downloaded, or with both type and token type equal
                // to Both, stops here on the certificate panel with Detect disabled; Show runs
                // before Error so the message survives.
                if (downloaded || (type == "Both" && tokenType == "Both"))
                {
                    Show(_pCert);
                    _bScan.Enabled = false;
                    Error("This certificate has already been downloaded.");
                    return;
                }

                // Flags are reset before the rules below. Document Signer and admin classes need
                // only the software certificate; otherwise type Both needs both, Class3DocSigner
                // or type Signature needs signing, and anything else needs encryption. For
                // example, Class2DocSigner with type Both still needs only the software
                // certificate.
                _needSign = _needEnc = false;
                _softSigning = false;

                // Document Signer and DSC Admin sign AND encrypt both on a software key: one PFX only.
                if (eClass == "Class2DocSigner" || eClass == "admin")
                {
                    _needEnc = true;
                    _softSigning = true;
                }
                else if (type == "Both")
                { _needSign = true; _needEnc = true; }
                else if (eClass == "Class3DocSigner" || type == "Signature")
                    _needSign = true;
                else
                    _needEnc = true;

                // A token type of usb_token marks signing as already issued, and key_file marks
                // encryption as issued unless the applicant is an authoriser. For example, type
                // Both with token type usb_token leaves only encryption to do.
                _signDone = _needSign && tokenType == "usb_token";
                _encDone = _needEnc && tokenType == "key_file" && isAuth != "1";

                // Clears any lock left over from an earlier completion in this window.
                _locked = false;

                string want = _softSigning ? "one certificate: Document Signer (software key, saved as a PFX file — no USB token needed)"
                    : _needSign && _needEnc ? "two certificates: Signing (on the USB token) and Encryption (software key, saved as a PFX file)"
                    : _needSign ? "one certificate: Signing (on the USB token)"
                    : "one certificate: Encryption (software key, saved as a PFX file)";
                _bImportEnc.Text = _softSigning ? "Download Document Signer certificate" : "Download Encryption certificate";
                // Software-only signing needs no token, so the detection controls are hidden.
                _bScan.Visible = _lvTokens.Visible = _lTokenMsg.Visible = !_softSigning;
                _lCertSummary.Text += "\r\n" + "This application contains " + want + ".";

                _bImport.Visible = _needSign;
                _lSignStatus.Visible = _needSign;
                _bImportEnc.Visible = _needEnc;
                _lEncStatus.Visible = _needEnc;

                // Stack the two governed buttons vertically when both are needed
                if (_needSign && _needEnc)
                {
                    // When both are needed, the encryption button and label drop 46 px below the
                    // signing ones; otherwise they take the signing position.
                    _bImportEnc.Top = _bImport.Top + 46;
                    _lEncStatus.Top = _lSignStatus.Top + 46;
                }
                else
                {
                    _bImportEnc.Top = _bImport.Top;
                    _lEncStatus.Top = _lSignStatus.Top;
                }

                _lSignStatus.Text = !_needSign ? "" : _signDone ? "✔ already issued" : "pending";
                // Encryption shows "pending (after signing)" while signing is still outstanding,
                // which matches the button rule in UpdateImportEnabled.
                _lEncStatus.Text = !_needEnc ? "" : _encDone ? "✔ already issued" : (_needSign && !_signDone ? "pending (after signing)" : "pending");
                if (_signDone) _lSignStatus.ForeColor = Good;
                if (_encDone) _lEncStatus.ForeColor = Good;
                UpdateImportEnabled();

                Show(_pCert);
                // The status names the next action: detect a token while signing is outstanding,
                // otherwise download the software certificate.
                Info(_needSign && !_signDone
                    ? "Credentials verified. Plug in your USB token and click Detect."
                    : _needEnc && !_encDone
                        ? "Credentials verified. The encryption certificate does not need a USB token — click Download Encryption certificate."
                        : "Credentials verified.");
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }
            finally { Busy(false); _bVerify.Enabled = !_upgradeLocked; }
        }
        #endregion

        #region === Step 3: detect USB tokens ===
        /// <summary>
        /// Step 3: lists tokens on a background thread and checks each against the token policy. It
        /// fills the grid and keeps the allowed tokens plus every decision, keyed by cleaned
        /// serial. The first allowed row is selected, which enables signing through
        /// UpdateImportEnabled.
        /// </summary>
        private async Task ScanAsync()
        {
            Busy(true); _bScan.Enabled = false; _lvTokens.Items.Clear(); _allowedTokens.Clear();
            // Old decisions are cleared because ImportSigningAsync looks up the selected token's
            // decision by serial in this dictionary.
            _decisions.Clear();
            _bImport.Enabled = false; _lTokenMsg.Text = "";
            try
            {
                List<TkInfo> tokens = null;
                // The assignment inside the lambda completes before the await resumes, so tokens
                // is set when the next line reads it.
                await Task.Run(() => tokens = ListTokens());
                if (tokens.Count == 0)
                {
                    Error("No USB token detected. Plug in your token and try again.");
                    UpdateImportEnabled();
                    return;
                }

                int allowedCount = 0;
                foreach (var t in tokens)
                {
                    // Evaluate off the UI thread.
                    var d = await Task.Run(() => TokenPolicy.Evaluate(t, _handler));
                    // The cleaned serial is the key shared by the grid, the decision map,
                    // IssueParams and the pending-signing serial check.
                    string serial = Clean(t.SerialNumber);
                    _decisions[serial] = d;

                    var it = new ListViewItem(d.Allowed ? "✔" : "✖");
                    // Shows the matched family name when the policy found one, otherwise the
                    // token's own label.
                    it.SubItems.Add(d.Family != null ? d.Family.Name : Clean(t.Label));
                    it.SubItems.Add(serial);
                    it.SubItems.Add(d.Reason);
                    it.ForeColor = d.Allowed ? Good : Bad;
                    it.ToolTipText = d.Reason;
                    // Only allowed tokens carry a Tag, which is what SelectedToken and
                    // UpdateImportEnabled test.
                    if (d.Allowed)
                    {
                        it.Tag = t;
                        _allowedTokens.Add(t);
                        allowedCount++;
                    }
                    _lvTokens.Items.Add(it);
                }

                _lvTokens.ShowItemToolTips = true;
                if (allowedCount == 0)
                {
                    Error("No compatible (FIPS 140-3) token found. Hover a row for details.");
                    UpdateImportEnabled();
                    return;
                }

                // Selects the first allowed row; the selection event also runs
                // UpdateImportEnabled.
                foreach (ListViewItem it in _lvTokens.Items)
                    if (it.Tag != null) { it.Selected = true; break; }
                UpdateImportEnabled();
                Info(allowedCount + " compatible token(s) found. Select one and click Import.");
            }
            catch (Exception ex) { Error(ex.Message); }
            finally { Busy(false); _bScan.Enabled = true; }
        }

        /// <summary>
        /// Returns null when no row, or a refused row, is selected, because refused rows hold no
        /// TkInfo in Tag.
        /// </summary>
        private TkInfo SelectedToken()
        {
            if (_lvTokens.SelectedItems.Count != 1) return null;
            return _lvTokens.SelectedItems[0].Tag as TkInfo;
        }
        #endregion

        #region === Governed issuance: CSR + request / import ===
        /// <summary>
        /// Builds the request fields from the enrolment record, the stored credentials and the
        /// token decision. Several values are sent under more than one key. Missing enrolment
        /// fields default to 0 for the org and authoriser flags and to empty text for the rest. A
        /// null token or decision gives empty token and policy fields.
        /// </summary>
        private Dictionary<string, string> IssueParams(string certificateType, TkInfo tok, TokenPolicy.Decision dec, string csrBody, bool hardwareToken)
        {
            var j = _enrolment;
            return new Dictionary<string, string>
            {
                { "csr", csrBody },
                { "org", j.Value<string>("is_org") ?? "0" },
                { "authoriser", j.Value<string>("is_authoriser") ?? "0" },
                { "application", _appId },
                { "application_id", _appId },
                { "passphrase", _passphrase },
                { "classType", j.Value<string>("class") ?? "" },
                { "validity", j.Value<string>("validity") ?? "" },
                { "enrolmentType", j.Value<string>("enrolmentType") ?? "" },
                { "certificateType", certificateType },
                { "certificate_type", certificateType }, { "type", certificateType },
                { "certification_class", j.Value<string>("certification_class") ?? "" },
                { "token", hardwareToken ? "1" : "0" },
                { "token_based", hardwareToken ? "1" : "0" },
                { "san", j.Value<string>("email") ?? "" },
                // Audited token block: token serial and the FIPS product key.
                { "token_serial_number", tok == null ? "" : Clean(tok.SerialNumber) },
                { "token_name", (dec != null && dec.Family != null) ? dec.Family.Key : "" },
                // Legacy flat fields.
                { "dll", tok == null ? "" : tok.DllName },
                { "ss", tok == null ? "" : Clean(tok.SerialNumber) },
                { "token_dll", tok == null ? "" : tok.DllName },
                { "token_serial", tok == null ? "" : Clean(tok.SerialNumber) },
                { "fips_method", dec != null ? dec.Method : "" },
                { "fips_verdict", dec != null ? dec.Fips : "" },
                { "fips_raw", dec != null ? dec.Raw : "" },
                { "fips_allowed", "1" }
            };
        }

        /// <summary>
        /// Called after each successful download and when the status check finds everything issued.
        /// While a needed certificate is still outstanding, it only refreshes the buttons. Once all
        /// are done, it locks further downloads, writes the summary, stops the session and shows
        /// the final panel.
        /// </summary>
        private void FinishIfComplete(TkInfo tok)
        {
            if (_needSign && !_signDone) { UpdateImportEnabled(); return; }
            if (_needEnc && !_encDone) { UpdateImportEnabled(); return; }

            // Setting the lock before UpdateImportEnabled turns both download buttons off, and the
            // import methods' finally blocks then leave Detect disabled.
            _locked = true;
            UpdateImportEnabled();
            var sb = new System.Text.StringBuilder();
            if (_needSign)
                sb.Append("Signing certificate: ").Append(tok == null ? "already on the token." : "downloaded to the token " + Clean(tok.Label) + " (" + Clean(tok.SerialNumber) + ").").Append("\r\n");
            if (_needEnc)
                sb.Append(_softSigning ? "Document Signer certificate: saved as a PFX file on your Desktop, including the ZenraTro CA chain" : "Encryption certificate: saved as a PFX file on your Desktop, including the ZenraTro CA chain").Append(string.IsNullOrEmpty(_encPfxPath) ? "" : " (" + _encPfxPath + ")").Append(". Keep the PFX and its password safe.\r\n");
            sb.Append("\r\nYou may now remove the token and close this window.");
            _lDone.Text = sb.ToString();
            // Stopping the countdown here keeps ExpireSession from writing an expiry error onto
            // the finished panel.
            _sessionTimer.Stop(); _lSession.Visible = false;
            Show(_pDone);
        }

        #region === Download session (10-minute timer) ===
        /// <summary>
        /// Records now as the start, shows the label and fills it at once, then starts the 1 s
        /// timer.
        /// </summary>
        private void StartSession()
        {
            _sessionStart = DateTime.Now;
            _lSession.Visible = true;
            SessionTick(null, null);
            _sessionTimer.Start();
        }
        /// <summary>
        /// Seconds remaining, never negative; for example, 135 s after the start gives 600 - 135 =
        /// 465.
        /// </summary>
        private int SessionSecondsLeft()
        {
            if (_sessionStart == DateTime.MinValue) return 0;
            return (int)Math.Max(0, (SessionMinutes * 60) - (DateTime.Now - _sessionStart).TotalSeconds);
        }
        private void SessionTick(object sender, EventArgs e)
        {
            int left = SessionSecondsLeft();
            // Formats minutes and zero-padded seconds, so 465 becomes 7:45; the colour switches to
            // red at 60 s and below.
            _lSession.Text = left > 0 ? "Session: " + (left / 60) + ":" + (left % 60).ToString("00") : "Session expired";
            _lSession.ForeColor = left > 60 ? Muted : Bad;
            // Re-positioned on every tick because the auto-sized label changes width as its text
            // changes.
            _lSession.Left = _stepBar.Width - _lSession.Width - 28;
            if (left <= 0) { _sessionTimer.Stop(); ExpireSession(); }
        }
        /// <summary>
        /// Does nothing once locked or finished. Otherwise it clears the start time so later checks
        /// return 0, disables both download buttons and Detect, and asks for a fresh verification.
        /// </summary>
        private void ExpireSession()
        {
            if (_locked || _pDone.Visible) return;
            _sessionStart = DateTime.MinValue;
            _bImport.Enabled = false; _bImportEnc.Enabled = false; _bScan.Enabled = false;
            Error("Your 10-minute download session has expired. Please verify again with a new OTP.");
        }
        /// <summary>True while the session is still alive; expires and locks the form otherwise.</summary>
        private bool SessionValid()
        {
            // Checked at the start of each download, so a session that ran out between timer ticks
            // still blocks issuance.
            if (SessionSecondsLeft() > 0) return true;
            ExpireSession();
            return false;
        }
        #endregion

        /// <summary>
        /// Ask the portal what is already issued for this application. Fail closed: if
        /// the portal will not say, nothing is generated.
        /// </summary>
        private async Task<bool> StatusAllowsIssuance(bool forSigning)
        {
            // Asks the portal about this application before any key is made. Errors block
            // issuance, and a lost session or a revocation locks the form. Certificates already
            // issued are marked done, and true comes back only for a certificate not yet issued.
            PortalClient.StatusResult s;
            try
            {
                // An upgrade demand is rethrown so the caller's catch shows the upgrade lock;
                // every other exception becomes a message and a refusal.
                s = await _portal.GetStatusAsync(_appId, _passphrase, _enrolment.Value<string>("is_authoriser"));
            }
            catch (PortalClient.UpgradeRequiredException) { throw; }
            catch (Exception ex)
            {
                Error("Unable to check the certificate status: " + ex.Message + " Please try again.");
                return false;
            }

            // The endpoint must be deployed on the portal before this build is distributed; an
            // absent route is the one case where we cannot ask.
            if (s.httpStatus == 404 || s.httpStatus == 405)
                return true;

            // A failed answer blocks issuance; only one that flags a lost session also disables
            // all six step buttons.
            if (!s.success)
            {
                if (s.sessionLost)
                {
                    // The portal marked this download session inactive — locking is the only safe response.
                    Error("Your verification session has expired. Please click Start over and verify again.");
                    LockAll();
                }
                else
                    Error(s.message);
                return false;
            }

            // A revoked application is above the download gate — refuse here, before any key is
            // generated, and refresh the button state from the portal's own answer.
            if (s.revoked)
            {
                // Revocation sets the lock flag, so UpdateImportEnabled turns both download
                // buttons off until Start over.
                Error("This certificate has been revoked and cannot be downloaded.");
                _locked = true; UpdateImportEnabled();
                return false;
            }

            // "Already downloaded": either the portal's 1/0 marker or a persisted token_type of Both.
            bool finishedAll = s.certDownloaded == "1" || s.tokenType == "Both";
            // Signing counts as done when everything is finished, when the portal reports signing
            // issued, or when the token type is usb_token. Encryption counts as done on the same
            // terms, but key_file counts only for non-authorisers.
            bool doneSigning = finishedAll || s.signingIssued || s.tokenType == "usb_token";
            bool doneEncryption = finishedAll || s.encryptionIssued || (s.tokenType == "key_file" && s.isAuthoriser != "1");

            // A certificate that is already issued must not be asked for a second time.
            bool doneThis = _softSigning ? doneSigning : doneEncryption;
            // Status found here updates the local flags and labels, so the buttons reflect the
            // portal even when issuance is then refused. In software-only signing, the encryption
            // button issues the signing certificate, so its done test is doneSigning.
            if (doneSigning && _needSign && !_signDone) { _signDone = true; _lSignStatus.Text = "✔ already issued"; _lSignStatus.ForeColor = Good; }
            if (doneThis && _needEnc && !_encDone) { _encDone = true; _lEncStatus.Text = "✔ already issued"; _lEncStatus.ForeColor = Good; }
            UpdateImportEnabled();

            // When finishedAll is set, both done tests are true, so the flags set above let
            // FinishIfComplete reach the final panel with whatever token is selected, possibly
            // none.
            if (finishedAll)
            {
                Info("All certificates for this application have already been issued.");
                FinishIfComplete(SelectedToken());
                return false;
            }
            // forSigning is true only from the signing button; the encryption button is checked
            // against doneThis instead.
            if (forSigning && doneSigning) { Error("Signing certificate already issued."); return false; }
            if (!forSigning && doneThis) { Error((_softSigning ? "Document Signer" : "Encryption") + " certificate already issued."); return false; }
            return true;
        }

        /// <summary>Plain-English message for an issuance failure, by the code the portal now sends.</summary>
        private static string IssueFailureMessage(PortalClient.IssueResult r)
        {
            // Maps the portal's error codes to user messages. Unknown codes fall back to the
            // portal's message or a generic one, except that HTTP 503 gets a retry hint.
            switch (r.errorCode)
            {
                case "ISSUANCE_IN_PROGRESS":
                    return "This certificate is already being issued (another session). " +
                           "Wait 10 seconds and click again — no new key will be generated.";
                case "ISSUANCE_UNCERTAIN":
                    return "The CA could not confirm whether this certificate was issued. Please contact ZenraTro support before trying again.";
                case "ALREADY_ISSUED":
                    return string.IsNullOrEmpty(r.message) ? "This certificate was already issued and cannot be downloaded again." : r.message;
                case "ESCROW_KEY_REQUIRED":
                    return "The CA requires the escrowed key pair for this certificate (utility error — please report).";
                case "INVALID_CERTIFICATE_TYPE":
                    return "Invalid certificate type (utility error — please report).";
                default:
                    if (r.httpStatus == 503)
                        return "Unable to reach the certificate server. Please try again in a moment (your key will be reused).";
                    return string.IsNullOrEmpty(r.message) ? "Can not issue certificate." : r.message;
            }
        }
        #endregion

        #region === Signing certificate ===
        /// <summary>
        /// Puts the signing certificate on the selected token in two phases. With no pending
        /// material, it checks status, makes a key and CSR on the token, requests the certificate
        /// and keeps the reply as pending. It then imports the pending certificate and chain and
        /// clears them. A failed import keeps that material, so the next click repeats only the
        /// import, on the same token.
        /// </summary>
        private async Task ImportSigningAsync()
        {
            var tok = SelectedToken();
            if (tok == null || _locked) return;
            if (!PortalConfigOk() || !SessionValid()) return;
            // The decision is looked up by cleaned serial, as ScanAsync stored it.
            var dec = _decisions[Clean(tok.SerialNumber)];

            // Buttons stay off during the operation; UpdateImportEnabled or FinishIfComplete sets
            // the download buttons afterwards, and finally restores Detect unless the form is
            // locked.
            Busy(true); _bImport.Enabled = false; _bImportEnc.Enabled = false; _bScan.Enabled = false;
            try
            {
                _lSignStatus.Text = "in progress…";
                string serial = Clean(tok.SerialNumber);

                // Import phase. If the CA certificate was ALREADY issued and only the USB import
                // failed (token not recognised, locked, etc.), re-import from the material we
                // already hold — the single-use CA release cannot be fetched a second time.
                if (_pendSignCert == null)
                {
                    // When the status check refuses, the label returns to pending unless that same
                    // check marked signing as already issued.
                    if (!await StatusAllowsIssuance(true)) { _lSignStatus.Text = _signDone ? _lSignStatus.Text : "pending"; return; }

                    Info("Generating key pair on the token — enter your token PIN when prompted…");
                    string dn = DnBuilder.Build(_enrolment);
                    // Key generation on the token runs off the UI thread, since it may wait for
                    // the user's token PIN; the PEM armour and line breaks are stripped before
                    // sending.
                    string csrBody = StripPem(await Task.Run(() => GenCsr(tok.DllName, serial, dn)), "CERTIFICATE REQUEST");

                    Info("Requesting Signing certificate from ZenraTro CA…");
                    var prm = IssueParams("Signing", tok, dec, csrBody, true);
                    // One retry three seconds later, and only for a 503 reply; a second failure
                    // goes to the error message.
                    var r = await _portal.GetCertificateAsync(prm, _issueMethod);
                    if (!r.success && r.httpStatus == 503)
                    {
                        Info("Certificate server not reachable, retrying…");
                        await Task.Delay(3000);
                        r = await _portal.GetCertificateAsync(prm, _issueMethod);
                    }
                    if (!r.success || string.IsNullOrEmpty(r.cert))
                        throw new Exception(IssueFailureMessage(r));
                    // A release for an earlier key must not be installed on the token.
                    if (r.reissued)
                        throw new Exception("The CA reports this Signing certificate was already issued for an earlier key. It cannot be installed on the new key. Please contact ZenraTro support (RA).");

                    // Stored only after the reply passes the success and reissue checks, together
                    // with the serial and driver of the token that holds the matching key.
                    _pendSignCert = r.cert; _pendSignChain = r.certChain; _pendSignSerial = serial; _pendSignDll = tok.DllName;
                }
                else if (!string.Equals(_pendSignSerial, serial, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The Signing certificate was issued for token " + _pendSignSerial + ". Please plug in that token and click again.");

                // A click after a failed import jumps straight here; the serial check above
                // ensures the token holding the key is the one selected.
                Info("Importing Signing certificate onto the token…");
                await Task.Run(() => Import(_pendSignDll, _pendSignSerial, _pendSignCert, _pendSignChain));
                // Cleared only after Import returns; an exception from Import skips this line and
                // leaves the material for a retry.
                _pendSignCert = _pendSignChain = _pendSignSerial = _pendSignDll = null;

                _signDone = true;
                _lSignStatus.Text = "✔ done"; _lSignStatus.ForeColor = Good;
                // Adds a local history record of the signing download, with the token details and
                // the policy verdict.
                TokenSigning.Download.DownloadLog.Append(new TokenSigning.Download.DownloadLogEntry
                {
                    applicationId = _appId, name = _enrolment.Value<string>("common_name"), certificateType = "Signing",
                    tokenSerial = serial, tokenLabel = Clean(tok.Label), tokenModel = Clean(tok.Model),
                    tokenDriver = tok.DllName, fipsMethod = dec.Method, fipsVerdict = dec.Fips
                });
                Info(_needEnc ? "Signing certificate imported. Now download the Encryption certificate." : "Signing certificate imported.");
                FinishIfComplete(tok);
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                // The label tells an issued-but-not-imported certificate apart from a failure
                // before issuance, so the user knows whether another click re-imports or starts
                // again.
                _lSignStatus.Text = _pendSignCert != null ? "issued — import pending (click again to retry)" : "failed";
                _lSignStatus.ForeColor = Bad;
                Error("Error. " + ex.Message);
                UpdateImportEnabled();
            }
            finally { Busy(false); _bScan.Enabled = !_locked; }
        }
        #endregion

        #region === Encryption certificate ===
        /// <summary>
        /// Issues the software-key certificate: encryption, or the single Document Signer
        /// certificate when soft signing. It follows the same two phases as signing, but the key is
        /// made in software and the result is written as a PFX whose path is kept for the summary.
        /// A token is optional, and TryGetValue leaves the decision null when none is stored.
        /// </summary>
        private async Task ImportEncryptionAsync()
        {
            if (_locked) return;                      // hard stop — no generation after lock
            if (!PortalConfigOk() || !SessionValid()) return;
            var tok = SelectedToken();
            TokenPolicy.Decision dec = null;
            if (tok != null) _decisions.TryGetValue(Clean(tok.SerialNumber), out dec);

            Busy(true); _bImport.Enabled = false; _bImportEnc.Enabled = false; _bScan.Enabled = false;
            try
            {
                _lEncStatus.Text = "in progress…";

                // Issuance phase — skipped when we already hold the CA release from a previous run
                // (the single-use fetch cannot be repeated).
                if (_pendEncCert == null)
                {
                    if (!await StatusAllowsIssuance(false)) { _lEncStatus.Text = _encDone ? _lEncStatus.Text : "pending"; return; }

                    Info(_softSigning ? "Generating key pair (software key)…" : "Generating encryption key pair (software key)…");
                    string dn = DnBuilder.Build(_enrolment);
                    // Software key generation runs off the UI thread and returns the CSR, the
                    // handler's key ID and the key pair.
                    var soft = await Task.Run(() => GenSoftCsr(dn));
                    string csrBody = StripPem(soft.csrPem, "CERTIFICATE REQUEST");

                    Info(_softSigning ? "Requesting Document Signer certificate from ZenraTro CA…" : "Requesting Encryption certificate from ZenraTro CA (key escrow)…");
                    // Requested as Signing when soft signing and as Encryption otherwise; hardware
                    // is false, so both token flags are 0.
                    var prm = IssueParams(_softSigning ? "Signing" : "Encryption", tok, dec, csrBody, false);
                    // Software keys are not a USB token; strip every hardware field so the
                    // audited trail cannot mislabel a key-file issuance as a token one.
                    foreach (var hw in new[] { "token_serial_number", "token_name", "dll", "ss", "token_dll", "token_serial",
                                               "fips_method", "fips_verdict", "fips_raw", "fips_allowed" })
                        prm.Remove(hw);
                    // Escrow the software key pair for encryption certificates; Document Signer / Admin
                    // classes are not escrowed.
                    string certificationType = _enrolment.Value<string>("certification_type") ?? "";
                    string certificationClass = _enrolment.Value<string>("certification_class") ?? "";
                    // The key pair is attached only for certification type Both or Encryption with
                    // a class other than Class3DocSigner, Class2DocSigner or admin. For example,
                    // type Encryption with any other class sends both keys, while Class2DocSigner
                    // sends neither.
                    if ((certificationType == "Both" || certificationType == "Encryption") && certificationClass != "Class3DocSigner" && certificationClass != "Class2DocSigner" && certificationClass != "admin")
                    {
                        prm["private_key"] = soft.privateKey;
                        prm["public_key"] = soft.publicKey;
                    }

                    // Same single retry after three seconds for a 503 reply as in the signing
                    // path.
                    var r = await _portal.GetCertificateAsync(prm, _issueMethod);
                    if (!r.success && r.httpStatus == 503)
                    {
                        Info("Certificate server not reachable, retrying…");
                        await Task.Delay(3000);
                        r = await _portal.GetCertificateAsync(prm, _issueMethod);
                    }
                    if (!r.success || string.IsNullOrEmpty(r.cert))
                        throw new Exception(IssueFailureMessage(r));
                    if (r.reissued)
                        throw new Exception("The CA reports this certificate was already issued for an earlier key. Please use the escrowed PFX from your eKYC dashboard, or contact ZenraTro support.");

                    // The key ID is kept with the certificate because ImportSoft needs it to pair
                    // the stored key with the issued certificate.
                    _pendEncCert = r.cert; _pendEncChain = r.certChain; _pendEncKeyId = soft.keyID;
                }

                Info("Saving the certificate (with the ZenraTro CA chain) as a PFX on your Desktop — choose a password when prompted…");
                // PFX creation runs off the UI thread and may prompt for a password; the path is
                // empty when the handler returns no data.
                string path = await Task.Run(() => ImportSoft(_pendEncKeyId, _pendEncCert, _pendEncChain));
                _encPfxPath = path;
                // Cleared only after the PFX is written, so a failure in ImportSoft leaves the
                // material for another click.
                _pendEncCert = _pendEncChain = _pendEncKeyId = null;

                _encDone = true;
                _lEncStatus.Text = "✔ done"; _lEncStatus.ForeColor = Good;
                // History record with empty token fields and the saved PFX path.
                TokenSigning.Download.DownloadLog.Append(new TokenSigning.Download.DownloadLogEntry
                {
                    applicationId = _appId, name = _enrolment.Value<string>("common_name"),
                    certificateType = _softSigning ? "Signing (software key)" : "Encryption",
                    tokenSerial = "", tokenLabel = "", tokenModel = "", tokenDriver = "",
                    fipsMethod = "", fipsVerdict = "", pfxPath = _encPfxPath
                });
                Info(_softSigning ? "Document Signer certificate saved." : "Encryption certificate saved.");
                // The token is passed only for the summary's signing line, which then names the
                // currently selected token.
                FinishIfComplete(tok);
            }
            catch (PortalClient.UpgradeRequiredException up)
            {
                ShowUpgradeRequired(up);
            }
            catch (Exception ex)
            {
                // The issued material is kept so clicking again saves without re-issuing.
                _lEncStatus.Text = _pendEncCert != null ? "issued — save pending (click again to retry)" : "failed";
                _lEncStatus.ForeColor = Bad;
                Error("Error. " + ex.Message);
                // Refreshes the buttons; with material still pending, UpdateImportEnabled keeps
                // the encryption button enabled for a retry.
                UpdateImportEnabled();
            }
            finally { Busy(false); _bScan.Enabled = !_locked; }
        }
        #endregion

        #region === Helpers ===
        /// <summary>
        /// Removes the BEGIN and END lines for the given label and all CR and LF characters,
        /// leaving the Base64 body on one line; null becomes empty text.
        /// </summary>
        private static string StripPem(string pem, string label)
        {
            return (pem ?? "").Replace("-----BEGIN " + label + "-----", "")
                              .Replace("-----END " + label + "-----", "")
                              .Replace("\r", "").Replace("\n", "").Trim();
        }
        /// <summary>
        /// Trims whitespace, then NUL characters and spaces, then whitespace again; for example, "
        /// ABC\0\0 " becomes "ABC\0\0" and then "ABC".
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Trim().Trim('\0', ' ').Trim(); }

        // Token list via dllList of all supported modules
        private List<TkInfo> ListTokens()
        {
            // Passes the policy's full driver list to the handler. A code other than 1, empty
            // data, or JSON that deserialises to null all give an empty list, which ScanAsync
            // reports as no token.
            var args = new JObject();
            args["dllList"] = TokenPolicy.DllList;
            var rsp = _handler.GetTokenList(args);
            if (rsp.code != 1 || string.IsNullOrEmpty(rsp.data)) return new List<TkInfo>();
            return JsonConvert.DeserializeObject<List<TkInfo>>(rsp.data) ?? new List<TkInfo>();
        }

        // New key pair and CSR on the token
        private string GenCsr(string dllName, string serial, string dn)
        {
            // Asks the handler to create a key pair on the token identified by driver and serial
            // and to return a CSR for the given DN; failure throws with the handler's error text
            // or its code.
            var args = new JObject();
            args["dllName"] = dllName;
            args["tokenSerial"] = serial;
            args["userName"] = dn;
            var rsp = _handler.GenCsrWithNewKey(args);
            if (rsp.code != 1)
                throw new Exception(rsp.error ?? ("CSR generation failed (code " + rsp.code + ")"));
            string body = rsp.data ?? "";
            // Data beginning with that marker is treated as Base64 and decoded to ASCII text
            // before it is returned; other data passes through unchanged.
            if (body.StartsWith("LS0tLS1")) body = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(body));
            return body;
        }

        // Software-key CSR (encryption certificate — no token required)
        private SoftCsr GenSoftCsr(string dn)
        {
            // Asks the handler for a software key and a CSR for the DN; failure throws, and the
            // response's key ID and key pair are copied into the result.
            var args = new JObject();
            args["subjectDN"] = dn;
            var rsp = _handler.GenCsrWithSoftKey(args);
            if (rsp.code != 1)
                throw new Exception(rsp.error ?? ("Software key generation failed (code " + rsp.code + ")"));
            string body = rsp.data ?? "";
            if (body.StartsWith("LS0tLS1")) body = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(body));
            return new SoftCsr { csrPem = body, keyID = rsp.keyID, privateKey = rsp.privateKey, publicKey = rsp.publicKey };
        }
        /// <summary>
        /// Plain holder for the software CSR result, filled from the handler response.
        /// </summary>
        private sealed class SoftCsr { public string csrPem, keyID, privateKey, publicKey; }

        /// <summary>
        /// Sends the key ID, certificate and chain to the handler, which writes the PFX; a null
        /// chain is sent as empty text.
        /// </summary>
        private string ImportSoft(string keyID, string certBase64, string certCA)
        {
            var args = new JObject();
            args["keyID"] = keyID;
            args["certBase64"] = certBase64;
            args["certCA"] = certCA ?? "";
            var rsp = _handler.ImportCertWithSoftKey(args);
            if (rsp.code != 1)
                throw new Exception(rsp.error ?? ("PFX creation failed (code " + rsp.code + ")"));
            return rsp.data ?? "";       // the saved file's path, shown in the completion summary
        }

        // Imports the issued certificate and its CA chain onto the token.
        private void Import(string dllName, string serial, string certBase64, string certCA)
        {
            // Writes the certificate and chain to the token chosen by driver and serial; failure
            // throws, which ImportSigningAsync relies on to keep its pending material.
            var args = new JObject();
            args["dllName"] = dllName;
            args["tokenSerial"] = serial;
            args["certBase64"] = certBase64;
            args["certCA"] = certCA ?? "";
            var rsp = _handler.ImportCert(args);
            if (rsp.code != 1)
                throw new Exception(rsp.error ?? ("Certificate import failed (code " + rsp.code + ")"));
        }
        #endregion
    }
}
