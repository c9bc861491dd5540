/*
 * Lays the dialog out in an auto-sizing three-row table. The icon spans the first two rows beside
 * the bold heading and the message, and a right-to-left button row spans both columns beneath
 * them. The form grows and shrinks with the table, so the length of the message sets the dialog's
 * size. The heading is shown twice, as the window title and as the label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CommonForms
{
    // A message box with an icon, a heading, the text and its buttons. One button gives OK; two give Yes and No.
    // A button text of "[**]" shows the default name of its result.
    class frmSimpleMessage : Form
    {
        public frmSimpleMessage(Icon icon, string heading, string message, params string[] buttons)
        {
            // Only the number of button texts matters. Exactly one gives [OK]; any other count,
            // zero included, gives [Yes, No].
            DialogResult[] results = buttons.Length == 1
                ? new DialogResult[] { DialogResult.OK }
                : new DialogResult[] { DialogResult.Yes, DialogResult.No };

            Text = heading;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var table = new TableLayoutPanel();
            table.ColumnCount = 2;
            table.RowCount = 3;
            table.AutoSize = true;
            table.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            table.Padding = new Padding(12);
            table.Dock = DockStyle.Fill;

            var picture = new PictureBox();
            // A null icon leaves the picture empty but still reserves its 32x32 cell.
            picture.Image = icon != null ? icon.ToBitmap() : null;
            picture.Size = new Size(32, 32);
            picture.Margin = new Padding(0, 0, 12, 0);
            table.Controls.Add(picture, 0, 0);
            table.SetRowSpan(picture, 2);

            var lblHeading = new Label();
            lblHeading.Text = heading;
            lblHeading.AutoSize = true;
            lblHeading.Font = new Font(Font.FontFamily, Font.Size * 1.25f, FontStyle.Bold);
            lblHeading.Margin = new Padding(0, 0, 0, 8);
            table.Controls.Add(lblHeading, 1, 0);

            var lblMessage = new Label();
            lblMessage.Text = message;
            lblMessage.AutoSize = true;
            // A height of 0 in MaximumSize means no height limit, so the message wraps at 480
            // pixels and grows downward.
            lblMessage.MaximumSize = new Size(480, 0);
            lblMessage.Margin = new Padding(0, 0, 0, 12);
            table.Controls.Add(lblMessage, 1, 1);

            var flow = new FlowLayoutPanel();
            flow.FlowDirection = FlowDirection.RightToLeft;
            flow.AutoSize = true;
            flow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flow.Dock = DockStyle.Fill;
            table.Controls.Add(flow, 0, 2);
            table.SetColumnSpan(flow, 2);

            // Texts beyond the available results are dropped, e.g. three texts give two buttons,
            // and zero texts give none. The loop adds the last button first, and the right-to-left
            // flow puts it rightmost. With two buttons, Yes therefore sits left of No.
            for (int i = Math.Min(buttons.Length, results.Length) - 1; i >= 0; --i)
            {
                var btn = new Button();
                btn.Text = buttons[i] == "[**]" ? results[i].ToString() : buttons[i];
                // Each button closes the modal form with its own result, with no click handler.
                btn.DialogResult = results[i];
                btn.AutoSize = true;
                flow.Controls.Add(btn);
                if (i == 0)
                {
                    // The first button, OK or Yes, becomes the Enter default.
                    AcceptButton = btn;
                }
                // Escape goes to the first non-Yes button met, which is the last in the list. With
                // one button, OK is both the accept and the cancel button.
                if (CancelButton == null && results[i] != DialogResult.Yes)
                {
                    CancelButton = btn;
                }
            }

            Controls.Add(table);
        }
    }
}
