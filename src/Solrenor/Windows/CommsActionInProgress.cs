/*
 * The caller owns both the token source and the operation; this form only cancels and reports. It
 * has no title-bar close box, so the user leaves through its button or Escape.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Solrenor.Windows
{
    // A modal "contacting" box. Cancel cancels the token source and closes it; Result(text) shows the failure text
    // and turns the button into Close.
    class CommsActionInProgress : Form
    {
        CancellationTokenSource cts;
        Label lblMessage;
        Button btnCancel;
        /// <summary>
        /// Set by Result, so that a later click only closes the form and does not cancel an
        /// operation that has already finished.
        /// </summary>
        bool done = false;

        public CommsActionInProgress(CancellationTokenSource cts, string heading, string message)
        {
            this.cts = cts;
            Text = heading;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 130);

            var lblHeading = new Label();
            lblHeading.Text = heading;
            lblHeading.Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold);
            lblHeading.SetBounds(12, 12, 316, 24);

            lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.SetBounds(12, 42, 316, 44);

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.SetBounds(253, 94, 75, 26);
            btnCancel.Click += btnCancel_Click;

            Controls.AddRange(new Control[] { lblHeading, lblMessage, btnCancel });
            // Escape runs the same click handler as the button.
            CancelButton = btnCancel;
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            // Before Result is called, a click cancels the operation; afterwards it only closes
            // the form.
            if (!done)
            {
                cts.Cancel();
            }
            // This closes the modal dialog in both cases.
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread.
        /// </summary>
        public void Result(string message)
        {
            done = true;
            lblMessage.Text = message;
            btnCancel.Text = "Close";
        }
    }
}
