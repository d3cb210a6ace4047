using System.Drawing;
using System.Windows.Forms;

namespace TokenSigning.Download
{
    /// <summary>
    /// The ZenraTro-Utility colours (the same as DownloadDscForm's) and the header and footer
    /// strips its windows share.
    /// </summary>
    public static class Branding
    {
        public static readonly Color Navy = Color.FromArgb(20, 80, 122);
        public static readonly Color Accent = Color.FromArgb(0, 120, 212);
        public static readonly Color Muted = Color.FromArgb(96, 104, 116);
        public static readonly Color Good = Color.FromArgb(22, 128, 60);
        public static readonly Color Bad = Color.FromArgb(196, 43, 43);

        /// <summary>White top panel with the title and, under it, the utility label.</summary>
        public static Panel Header(string title, out Label utility, int width)
        {
            var p = new Panel { Dock = DockStyle.Top, Width = width, Height = 72, BackColor = Color.White };
            p.Controls.Add(new Label
            {
                Text = title, Left = 28, Top = 10, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 15f), ForeColor = Navy
            });
            utility = new Label { Left = 30, Top = 44, AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Muted };
            p.Controls.Add(utility);
            return p;
        }

        /// <summary>Navy bottom strip with the publisher's name.</summary>
        public static Control Footer()
        {
            var p = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = Navy };
            p.Controls.Add(new Label
            {
                Text = "ZenraTro, JalteRex Systems Private Limited", Left = 28, Top = 5, AutoSize = true,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Color.White
            });
            return p;
        }
    }
}
