/*
 * Discovery starts once the form is shown and runs until its token is cancelled. Closing the form
 * by any route cancels the token, and info is cleared unless the result is OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Archive;
using Comms;

namespace UniversalUpgradeTool
{
    /// <summary>
    /// Opened by Upgrade when no clock is checked or selected: waits for a clock in its loader (announcing itself on
    /// UDP 9999) or in TFTP recovery (answering on UDP 9992), and for an IRIG-B tester too when the archive holds tester
    /// firmware. The first clock found closes the dialog with OK and is handed on in <see cref="info"/>; Cancel closes
    /// it with Cancel.
    /// </summary>
    class UpgradeListener : Form
    {
        public ClockConnectionInfo info;

        private uint protocolMask = ClockConnectionInfo.ProtocolBootLoader | ClockConnectionInfo.ProtocolBootLoader2;
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private ClockDiscovery disco = new ClockDiscovery();
        private Label lblMessage;
        private ProgressBar pbWaiting;
        private Button btnCancel;

        public UpgradeListener(TekArchive firmware)
        {
            // Section types 25 and 26 add ProtocolSerialBT to the search.
            if (firmware.sections.Any(x => x.type == 25 || x.type == 26))
            {
                protocolMask |= ClockConnectionInfo.ProtocolSerialBT;
            }
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            lblMessage = new Label();
            pbWaiting = new ProgressBar();
            btnCancel = new Button();
            SuspendLayout();

            lblMessage.Location = new Point(12, 12);
            lblMessage.Size = new Size(360, 48);
            lblMessage.Text = "Waiting for a clock in loader or recovery mode..." + Environment.NewLine +
                "Power up the clock, or start its recovery, on this network.";

            pbWaiting.Location = new Point(12, 66);
            pbWaiting.Size = new Size(360, 16);
            pbWaiting.Style = ProgressBarStyle.Marquee;

            btnCancel.Location = new Point(297, 92);
            btnCancel.Size = new Size(75, 25);
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;

            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(384, 129);
            Controls.Add(lblMessage);
            Controls.Add(pbWaiting);
            Controls.Add(btnCancel);
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Listening for clocks";
            Shown += UpgradeListener_Shown;
            FormClosed += UpgradeListener_FormClosed;
            ResumeLayout(false);
        }

        private void UpgradeListener_Shown(object sender, EventArgs e)
        {
            // Starting discovery here, after Shown, ensures the window handle exists for the
            // BeginInvoke in found.
            disco.FindClocks(protocolMask, 2000, int.MaxValue, found, cancel.Token);
        }

        /// <summary>
        /// Returns true in every case. Only the first clock is kept; clocks found later or after
        /// cancellation are ignored. BeginInvoke moves setting DialogResult onto the UI thread.
        /// </summary>
        private bool found(ClockConnectionInfo clock)
        {
            if (info != null || cancel.IsCancellationRequested)
            {
                return true;
            }
            info = clock;
            BeginInvoke((MethodInvoker)(() =>
            {
                DialogResult = DialogResult.OK;
            }));
            return true;
        }

        private void UpgradeListener_FormClosed(object sender, FormClosedEventArgs e)
        {
            cancel.Cancel();
            // A Cancel that lands after found stored a clock, but before its BeginInvoke ran,
            // still leaves info null.
            if (DialogResult != DialogResult.OK)
            {
                info = null;
            }
        }
    }
}
