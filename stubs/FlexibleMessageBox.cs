// Stand-in for JR.Utils.GUI.Forms.FlexibleMessageBox, outside code that no package registry serves.
// A message box whose text scrolls, with the buttons asked for; GetCustomButtonText may rename each
// button by its index: 0 OK, 1 Cancel, 2 Yes, 3 No, 4 Abort, 5 Retry, 6 Ignore.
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

        static readonly DialogResult[] Results = { DialogResult.OK, DialogResult.Cancel, DialogResult.Yes,
            DialogResult.No, DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };

        static int[] ButtonIndexes(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { 0, 1 };
                case MessageBoxButtons.YesNo: return new[] { 2, 3 };
                case MessageBoxButtons.YesNoCancel: return new[] { 2, 3, 1 };
                case MessageBoxButtons.RetryCancel: return new[] { 5, 1 };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { 4, 5, 6 };
                default: return new[] { 0 };
            }
        }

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
                int[] indexes = ButtonIndexes(buttons);
                for (int i = indexes.Length - 1; i >= 0; --i)
                {
                    var args = new FlexibleMessageBoxButtonTextEventArgs { Index = indexes[i], Text = Results[indexes[i]].ToString() };
                    if (GetCustomButtonText != null)
                        GetCustomButtonText(null, args);
                    var button = new Button { Text = args.Text, DialogResult = Results[indexes[i]], Name = "button" + args.Text };
                    panel.Controls.Add(button);
                    if (i == 0)
                        form.AcceptButton = button;
                }
                form.Shown += (sender, e) => textBox.Select(0, 0);
                form.Controls.Add(textBox);
                form.Controls.Add(panel);
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }
    }
}
