using System.Windows.Forms;

namespace TokenSigning.Dialog
{
    /// <summary>
    /// Small modal dialog that asks for a token PIN or a file password. The text is masked.
    /// </summary>
    internal class PinDialog : Form
    {
        private TextBox _tPin;

        private PinDialog(string title, string prompt)
        {
            Text = title;
            Width = 360;
            Height = 170;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;

            var lPrompt = new Label { Text = prompt, Left = 16, Top = 16, Width = 320 };
            _tPin = new TextBox { Left = 16, Top = 44, Width = 312, UseSystemPasswordChar = true };
            var bOk = new Button { Text = "OK", Left = 152, Top = 84, Width = 84, DialogResult = DialogResult.OK };
            var bCancel = new Button { Text = "Cancel", Left = 244, Top = 84, Width = 84, DialogResult = DialogResult.Cancel };
            AcceptButton = bOk;
            CancelButton = bCancel;
            Controls.Add(lPrompt); Controls.Add(_tPin); Controls.Add(bOk); Controls.Add(bCancel);
        }

        /// <summary>
        /// Shows the dialog on the calling thread; null when the user cancels or closes it.
        /// </summary>
        public static string Ask(string title, string prompt)
        {
            using (PinDialog dialog = new PinDialog(title, prompt))
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog._tPin.Text : null;
            }
        }
    }
}
