// Stand-in for JR.Utils.GUI.Forms.FlexibleMessageBox, outside code that no package registry serves.
// A message box whose text scrolls, with Yes and No buttons (the program asks for no others);
// GetCustomButtonText may rename each by its index: 2 Yes, 3 No.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JR.Utils.GUI.Forms
{
    public class FlexibleMessageBoxButtonTextEventArgs : EventArgs
    {
        public int Index;
        public string Text;
    }

    public static class FlexibleMessageBox
    {
        public static event EventHandler<FlexibleMessageBoxButtonTextEventArgs> GetCustomButtonText;

        /// <summary>
        /// The buttons argument is ignored: this stub always shows Yes and No. The real
        /// FlexibleMessageBox shows the buttons that this argument names.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons)
        {
            using (var form = new Form())
            {
                form.Text = caption;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new Size(600, 450);
                form.MinimizeBox = form.MaximizeBox = false;
                var textBox = new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                    Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
                };
                var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
                foreach (var result in new[] { DialogResult.No, DialogResult.Yes })
                {
                    var args = new FlexibleMessageBoxButtonTextEventArgs { Index = result == DialogResult.Yes ? 2 : 3, Text = result.ToString() };
                    if (GetCustomButtonText != null)
                        GetCustomButtonText(null, args);
                    var button = new Button { Text = args.Text, DialogResult = result };
                    panel.Controls.Add(button);
                    form.AcceptButton = button; // the last one, Yes
                }
                form.Shown += (sender, e) => textBox.Select(0, 0);
                form.Controls.Add(textBox);
                form.Controls.Add(panel);
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }
    }
}
