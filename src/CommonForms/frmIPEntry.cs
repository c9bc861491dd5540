/*
 * A fixed-size dialog built entirely in its constructor. The constructor seeds both Address and
 * the text box from the initial address. The OK handler overwrites Address and closes the form
 * only after the typed text passes its checks. Cancel, Escape or closing the window leave Address
 * untouched, so after them the caller still reads the initial value.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace CommonForms
{
    // Asks for an IPv4 address. OK takes only a valid dotted address (a.b.c.d); otherwise the dialog stays.
    class frmIPEntry : Form
    {
        /// <summary>
        /// Holds the initial address until OK accepts a new one; it stays null if null was passed
        /// in and nothing was accepted.
        /// </summary>
        public IPAddress Address;

        TextBox txtAddress;
        Label lblError;

        public frmIPEntry(string title, string prompt, IPAddress initial)
        {
            Address = initial;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 130);

            var lblPrompt = new Label();
            lblPrompt.Text = prompt;
            lblPrompt.SetBounds(12, 12, 296, 20);

            txtAddress = new TextBox();
            txtAddress.Text = initial != null ? initial.ToString() : "";
            txtAddress.SetBounds(12, 36, 296, 24);

            lblError = new Label();
            lblError.ForeColor = Color.Red;
            lblError.SetBounds(12, 64, 296, 20);

            var btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.SetBounds(152, 94, 75, 26);
            // OK has no DialogResult of its own, so it never closes the form by itself;
            // btnOK_Click decides.
            btnOK.Click += btnOK_Click;

            var btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.SetBounds(233, 94, 75, 26);

            Controls.AddRange(new Control[] { lblPrompt, txtAddress, lblError, btnOK, btnCancel });
            // Enter runs the same check as clicking OK, and Escape closes with Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            IPAddress address;
            string text = txtAddress.Text.Trim();
            if (text.Split('.').Length == 4 && IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork)
            {
                Address = address;
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            else
            {
                lblError.Text = "Not a valid IPv4 address";
                // Refocusing and selecting the whole entry lets the user retype at once.
                txtAddress.Focus();
                txtAddress.SelectAll();
            }
        }
    }
}
