using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Org.BouncyCastle.X509;

namespace TokenSigning.Utils
{
    /// <summary>
    /// Finds the signer's certificate among the user's certificates that have a private key
    /// (on Windows the token middleware shows the token's certificates there).
    /// </summary>
    public class CertUtils
    {
        private static readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        /// <summary>
        /// By serial (hex) when one is given. Otherwise the certificates are filtered by
        /// keyUsages (comma-separated X509KeyUsageFlags names, e.g. "DigitalSignature,NonRepudiation")
        /// and alternativeName (one value of the subject alternative name), each when not empty;
        /// several matches are offered in a picker. status: 1 found, 0 cancelled by the user,
        /// 3 nothing found.
        /// </summary>
        public X509Certificate2 GetCertificate(string serial, out int status, string keyUsages, string alternativeName)
        {
            status = 3;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = new X509Certificate2Collection();
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (certificate.HasPrivateKey)
                    {
                        certificates.Add(certificate);
                    }
                }

                if (!string.IsNullOrEmpty(serial))
                {
                    certificates = certificates.Find(X509FindType.FindBySerialNumber, serial.ToLower(), false);
                }
                else
                {
                    if (!string.IsNullOrEmpty(keyUsages))
                    {
                        X509KeyUsageFlags flags = X509KeyUsageFlags.None;
                        foreach (string keyUsage in keyUsages.Split(','))
                        {
                            flags |= (X509KeyUsageFlags)Enum.Parse(typeof(X509KeyUsageFlags), keyUsage.Trim(), true);
                        }
                        certificates = certificates.Find(X509FindType.FindByKeyUsage, flags, false);
                    }

                    if (!string.IsNullOrEmpty(alternativeName))
                    {
                        X509Certificate2Collection named = new X509Certificate2Collection();
                        foreach (X509Certificate2 certificate in certificates)
                        {
                            if (HasAlternativeName(certificate, alternativeName))
                            {
                                named.Add(certificate);
                            }
                        }
                        certificates = named;
                    }
                }

                if (certificates.Count == 0)
                {
                    _LOG.Error("GetCertificate: Nothing Found");
                    return null;
                }

                if (certificates.Count == 1)
                {
                    status = 1;
                    return certificates[0];
                }

                using (CertSelectForm form = new CertSelectForm(certificates))
                {
                    if (form.ShowDialog() != DialogResult.OK || form.Selected == null)
                    {
                        status = 0;
                        return null;
                    }

                    status = 1;
                    return form.Selected;
                }
            }
            finally
            {
                store.Close();
            }
        }

        private static bool HasAlternativeName(X509Certificate2 certificate, string alternativeName)
        {
            var names = new X509CertificateParser().ReadCertificate(certificate.RawData).GetSubjectAlternativeNames();
            return names != null && names.Any(name => name.Count > 1
                && string.Equals(name[1] as string, alternativeName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Lets the user choose one of several certificates (X509Certificate2UI is not there
    /// under Mono).
    /// </summary>
    public class CertSelectForm : Form
    {
        private readonly X509Certificate2Collection _certificates;
        private readonly ListView _list;

        public X509Certificate2 Selected { get; private set; }

        public CertSelectForm(X509Certificate2Collection certificates)
        {
            _certificates = certificates;
            Text = "Select a certificate";
            Width = 640;
            Height = 320;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;

            _list = new ListView { Left = 12, Top = 12, Width = 600, Height = 210, View = View.Details,
                FullRowSelect = true, MultiSelect = false, HideSelection = false };
            _list.Columns.Add("Issued to", 180);
            _list.Columns.Add("Issued by", 180);
            _list.Columns.Add("Valid until", 100);
            _list.Columns.Add("Serial", 136);
            foreach (X509Certificate2 certificate in certificates)
            {
                _list.Items.Add(new ListViewItem(new[] {
                    certificate.GetNameInfo(X509NameType.SimpleName, false),
                    certificate.GetNameInfo(X509NameType.SimpleName, true),
                    certificate.NotAfter.ToShortDateString(),
                    certificate.SerialNumber }));
            }
            _list.Items[0].Selected = true;
            _list.DoubleClick += delegate { Choose(); };

            var bOk = new Button { Text = "OK", Left = 416, Top = 236, Width = 94, Height = 30 };
            bOk.Click += delegate { Choose(); };
            var bCancel = new Button { Text = "Cancel", Left = 518, Top = 236, Width = 94, Height = 30,
                DialogResult = DialogResult.Cancel };
            AcceptButton = bOk;
            CancelButton = bCancel;
            Controls.Add(_list); Controls.Add(bOk); Controls.Add(bCancel);
        }

        private void Choose()
        {
            if (_list.SelectedIndices.Count == 0)
            {
                return;
            }

            Selected = _certificates[_list.SelectedIndices[0]];
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
