using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace TokenSigning.Download
{
    /// <summary>Lists the certificates recorded in the download history (DownloadLog).</summary>
    public class DownloadHistoryForm : Form
    {
        public DownloadHistoryForm()
        {
            Text = "ZenraTro-Utility — Download history";
            Width = 760; Height = 460;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10f);
            BackColor = Color.White;
            try { Icon = TokenSigning.Properties.Resources.ico; } catch { }

            Label util;
            var header = Branding.Header("Download history", out util, Width);
            util.Text = DownloadLog.FilePath;

            var list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None
            };
            list.Columns.Add("Application ID", 110);
            list.Columns.Add("Name", 130);
            list.Columns.Add("Certificate", 100);
            list.Columns.Add("Token", 130);
            list.Columns.Add("Serial", 110);
            list.Columns.Add("FIPS", 70);
            list.Columns.Add("PFX", 150);
            if (File.Exists(DownloadLog.FilePath))
            {
                foreach (string line in File.ReadAllLines(DownloadLog.FilePath))
                {
                    if (line.Trim().Length == 0) continue;
                    var e = JsonConvert.DeserializeObject<DownloadLogEntry>(line);
                    var it = new ListViewItem(e.applicationId ?? "");
                    it.SubItems.Add(e.name ?? "");
                    it.SubItems.Add(e.certificateType ?? "");
                    it.SubItems.Add(string.IsNullOrEmpty(e.tokenLabel) ? e.tokenModel ?? "" : e.tokenLabel + " (" + e.tokenModel + ", " + e.tokenDriver + ")");
                    it.SubItems.Add(e.tokenSerial ?? "");
                    it.SubItems.Add(e.fipsVerdict ?? "");
                    it.SubItems.Add(e.pfxPath ?? "");
                    it.ToolTipText = e.fipsMethod;
                    list.Items.Add(it);
                }
            }
            list.ShowItemToolTips = true;

            Controls.Add(list);
            Controls.Add(header);
            Controls.Add(Branding.Footer());
        }
    }
}
