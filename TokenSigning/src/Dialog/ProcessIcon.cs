using System.IO;
using System.Windows.Forms;
using TokenSigning.Download;

namespace TokenSigning.Dialog
{
    /// <summary>
    /// System-tray icon with its context menu and the startup auto-update check.
    /// </summary>
    public class ProcessIcon : System.IDisposable
    {
        private NotifyIcon ni;

        public ProcessIcon()
        {
            // Instantiate the NotifyIcon object.
            ni = new NotifyIcon();
        }

        private ContextMenuStrip _contextMenu;
        public void Display()
        {
            // Handlers are attached on every call, so calling Display twice would run each handler
            // twice per click.
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);
            ni.MouseDoubleClick += new MouseEventHandler(ni_DoubleClick);
            //Configuring icon and context menu
            ni.Icon = Properties.Resources.ico;
            ni.Text = @"ZenraTro-Utility";
            ni.Visible = true;

            // Kept in a field because the double-click handler searches these items.
            _contextMenu = new ContextMenus().Create(this);
            ni.ContextMenuStrip = _contextMenu;

            // Auto-update check at startup; shows the update form for a newer release.
            AutoUpdater.StartupCheck(ni, m => new UpdateForm(m).ShowDialog());
        }

        public void ShowNotify()
        {
            ni.BalloonTipText = "ZenraTro-Utility is running!";
            ni.ShowBalloonTip(300);
        }

        public void Dispose()
        {
            // Disposing the NotifyIcon removes the icon from the tray.
            ni.Dispose();
        }

        private void ni_MouseClick(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
            }
        }

        private void ni_DoubleClick(object sender, MouseEventArgs e)
        {
            // Handle mouse double click here
            foreach (ToolStripItem item in _contextMenu.Items)
            {
                // Matched on the visible item text, so renaming that menu item makes double-click
                // do nothing.
                if (item.Text == "Download DSC...")
                {
                    item.PerformClick();
                    break;
                }
            }
        }
        private void ToggleMinimizeState(object sender, MouseEventArgs e)
        {
        }

        private void SetMinimizeState(object sender, System.EventArgs e)
        {
        }
    }
}
