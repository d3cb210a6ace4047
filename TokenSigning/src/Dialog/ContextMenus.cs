/*
 * Builds the right-click menu for the ProcessIcon passed in and handles its items. Create keeps
 * the icon in _pi and returns a ContextMenuStrip with download, download-history, update-check,
 * about and exit items, using two separators. The download form lives in a static field, so every
 * instance shares one window. Exit disposes the icon before ending the process.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TokenSigning;
using TokenSigning.Download;

namespace TokenSigning.Dialog
{

	internal class ContextMenus
	{
		/// <summary>
		/// Exit_Click can only dispose the icon after this has stored it in _pi. Each call builds a
		/// new strip and overwrites menu.
		/// </summary>
		public ContextMenuStrip Create(ProcessIcon pi)
		{
			this._pi = pi;
			this.menu = new ContextMenuStrip();
			// "Download DSC..." is the bold first item and opens the download dialog.
			var downloadDsc       = new ToolStripMenuItem();
			downloadDsc.Text      = "Download DSC...";
			downloadDsc.Font      = new Font(downloadDsc.Font, FontStyle.Bold);
			downloadDsc.Click    += new EventHandler(Download_Click);
			menu.Items.Add(downloadDsc);

			var dlHist = new ToolStripMenuItem();
			dlHist.Text = "Download history...";
			dlHist.Click += (s, e) =>
			{
				// Each click opens another non-modal history window. Errors from constructing or
				// showing it are logged instead of propagating.
				try { new DownloadHistoryForm().Show(); }
				catch (Exception ex) { _LOG.Error(ex); }
			};
			menu.Items.Add(dlHist);
			// Manual update check; opens the update dialog if a newer version is available.
			var check       = new ToolStripMenuItem();
			check.Text      = "Check for updates...";
			check.Click    += async (s, e) =>
			{
				// CheckAsync is passed true. A null manifest is treated as up to date and answered
				// with an information box.
				UpdateManifest m = await AutoUpdater.CheckAsync(true);
				if (m == null)
					MessageBox.Show("ZenraTro-Utility 2.2.0 is up to date.", "Check for updates",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				else
					new UpdateForm(m).ShowDialog();
			};
			menu.Items.Add(check);
			var toolStripSeparator = new ToolStripSeparator();
			menu.Items.Add(toolStripSeparator);
			var about = new ToolStripMenuItem();
			about.Text = "About ZenraTro-Utility";
			about.Click += About_Click;
			menu.Items.Add(about);

			var separator = new ToolStripSeparator();
			menu.Items.Add(separator);
			var exit = new ToolStripMenuItem();
			exit.Text = "Exit";
			exit.Click += Exit_Click;
			menu.Items.Add(exit);
			return menu;
		}

		private void Mouse_Enter(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).ForeColor = Color.White;
		}

		private void Mouse_Leave(object sender, EventArgs e)
		{
			((ToolStripMenuItem)sender).ForeColor = Color.DimGray;
		}

		private void About_Click(object sender, EventArgs e)
		{
			MessageBox.Show(@"ZenraTro-Utility version 2.2.0" + Environment.NewLine + "ZenraTro, JalteRex Systems Private Limited", "About ZenraTro-Utility", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}

		private void Exit_Click(object sender, EventArgs e)
		{
			try
			{
				if (this._pi != null)
				{
					// Any exception from disposal is swallowed, so the process still exits.
					this._pi.Dispose();
				}
			}
			catch
			{
			}
			Environment.Exit(-1);
		}

		// Opens the DSC download form (single instance).
		private void Download_Click(object sender, EventArgs e)
		{
			try
			{
				// A closed form is disposed, so it gets replaced. Otherwise the existing window is
				// shown, raised and focused instead of a duplicate being opened.
				if (_dl == null || _dl.IsDisposed) _dl = new TokenSigning.Download.DownloadDscForm();
				_dl.Show(); _dl.BringToFront(); _dl.Activate();
			}
			catch (Exception ex) { _LOG.Error(ex); MessageBox.Show(ex.Message, "Download DSC"); }
		}
		private static TokenSigning.Download.DownloadDscForm _dl;

		private ContextMenuStrip menu;

		private ProcessIcon _pi;

		/// <summary>
		/// The logger is named after the declaring type, ContextMenus.
		/// </summary>
		private readonly log4net.ILog _LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


	}
}
