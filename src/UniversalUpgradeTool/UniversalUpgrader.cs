/*
 * Loads firmware into an archive, lists the clocks that discovery finds, and upgrades the checked
 * or selected clocks one after another on a background task. The constructor wires the clock list
 * and the Discover button to DiscoveryHelper. When the form is shown, branding and the licence
 * check run first; then the program's own executable is scanned for appended firmware, and if none
 * is found the user is asked for a file. An upgrade builds a target list, then for each clock it
 * pings, plans, logs in, checks DHCP and the port, and executes the plan, reporting to
 * frmUpgradeStatus. Two cancellation sources are shared with the status window: one stops after
 * the current clock, the other aborts at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;

using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Management;

using CommonForms;
using Archive;
using Comms;
using Snmp;
using ExtensionMethods;
using UniversalUpgradeTool.Properties;

namespace UniversalUpgradeTool
{
    public partial class UniversalUpgrader : Form
    {
        /// <summary>
        /// Soft cancel, triggered by the status window's Cancel button. The loop checks it between
        /// steps and stops before the next clock starts. It is null when no job runs, because the
        /// completion step clears it.
        /// </summary>
        CancellationTokenSource cancelJob = null;
        /// <summary>
        /// Hard cancel, passed into plan.execute and connection.Close so it can interrupt the clock
        /// in progress. The Force handler treats null here as meaning that the job has already
        /// finished.
        /// </summary>
        CancellationTokenSource forceCancel = null;

        /// <summary>
        /// Archive shared by loading, listing and planning. A forced upgrade may switch on the
        /// enabled flag of its sections.
        /// </summary>
        private TekArchive firmwareSet = new TekArchive();
        /// <summary>
        /// Owns discovery, the clock list's event handling and the discovery mask that
        /// update_available_firmware adjusts.
        /// </summary>
        private DiscoveryHelper discoHelper;

        public UniversalUpgrader()
        {
            // This must run first, because the helper is built around the controls it creates.
            InitializeComponent();

            discoHelper = new DiscoveryHelper(this, lvClocks, btnDiscover);
            discoHelper.SelectionChanged += update_selected_clock_info;
            discoHelper.DoubleClickSelect += btnUpgrade_Click;
            discoHelper.AddSelected += AddClock_Click;
            discoHelper.clear_list();

            // firmwareSet has no sections yet, so this empties the firmware list and clears the
            // mask bits above 0x7F, since no tester section is present.
            update_available_firmware();

            this.Text = String.Format("{0} {1}", Program.Title, Program.Version);

            // Every list event is handled by the helper. Resize is also called directly from the
            // Shown handler.
            lvClocks.Click += discoHelper.lvClocks_Click;
            lvClocks.KeyPress += discoHelper.lvClocks_KeyPress;
            lvClocks.ItemSelectionChanged += discoHelper.lvClocks_ItemSelectionChanged;
            lvClocks.DoubleClick += discoHelper.lvClocks_DoubleClick;
            lvClocks.Resize += discoHelper.lvClocks_Resize;
            btnDiscover.Click += discoHelper.btnDiscover_Click;
        }

        private void btnQuit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The status window's button text acts as a small state machine, compared without regard
        /// to case. OK lets the window close, Cancel becomes Force after a soft cancel, and Force
        /// asks for confirmation before a hard cancel. Any other text is ignored.
        /// </summary>
        public void statusCancelRequested(object sender, frmUpgradeStatus.CancelRequestEventArgs eventArgs)
        {
            if (eventArgs.ButtonText.ToUpper() == "OK")
            {
                eventArgs.CanClose = true;
            }
            else if (eventArgs.ButtonText.ToUpper() == "CANCEL")
            {
                // The null-conditional call is needed because the completion step may already have
                // cleared cancelJob.
                cancelJob?.Cancel();
                eventArgs.MsgText = "Completing current operation.";
                eventArgs.ButtonText = "Force";
            }
            else if (eventArgs.ButtonText.ToUpper() == "FORCE")
            {
                frmSimpleMessage dialog = new frmSimpleMessage(SystemIcons.Warning, "Force Cancel",
                    "Force cancelation of update?" + Environment.NewLine +
                    "May leave clock in undefined state.", "[**]", "[**]");
                DialogResult res = dialog.ShowDialog();
                // With no job left to abort, the window may close whatever the answer. Otherwise
                // only a Yes result triggers the hard cancel and disables the button.
                if (forceCancel == null)
                    eventArgs.CanClose = true;
                else if (res == DialogResult.Yes)
                {
                    forceCancel?.Cancel();
                    eventArgs.MsgText = "Aborting operation now.";
                    eventArgs.ButtonEnabled = false;
                }
            }
        }

        /// <summary>
        /// Holding Ctrl sets force, which passes force into plan.develop and can enable every
        /// archive section. Holding Alt skips the DHCP check. The helper's double-click event also
        /// calls this method.
        /// </summary>
        private void btnUpgrade_Click(object sender, EventArgs e)
        {
            bool force = false;
            bool skipDHCP = false;
            if ((ModifierKeys & Keys.Control) == Keys.Control)
                force = true;
            if ((ModifierKeys & Keys.Alt) == Keys.Alt)
                skipDHCP = true;

            List<Comms.ClockConnectionInfo> targets = new List<Comms.ClockConnectionInfo>();
            // Checked rows take priority. Rows whose Protocol is 99u are never added, whether
            // checked or selected.
            foreach (ListViewItem item in lvClocks.Items)
            {
                if (item.Checked)
                {
                    DiscoveryHelper.ClockInfo clockInfo = item.Tag as DiscoveryHelper.ClockInfo;
                    if (clockInfo.info.Protocol != 99u)
                        targets.Add(clockInfo.info);
                }
            }
            // The first selected row is used only when no checked row produced a target.
            if (targets.Count == 0 && lvClocks.SelectedIndices.Count > 0)
            {
                DiscoveryHelper.ClockInfo clockInfo = lvClocks.SelectedItems[0].Tag as DiscoveryHelper.ClockInfo;
                if (clockInfo.info.Protocol != 99u)
                    targets.Add(clockInfo.info);
            }

            bool noDisco = false;
            // With no target, the listener dialog is shown. Cancel ends the click. A returned
            // clock is upgraded without the ping and without the broadcast warning, because
            // noDisco is set.
            if (targets.Count == 0)
            {
                var listeningDlg = new UpgradeListener(firmwareSet);
                if (listeningDlg.ShowDialog() == DialogResult.Cancel)
                    return;
                if (listeningDlg.info != null)
                {
                    noDisco = true;
                    targets.Add(listeningDlg.info);
                }
            }

            if (targets.Count > 0)
            {
                // Both buttons stay disabled until the completion step enables them again.
                btnUpgrade.Enabled = false;
                btnDiscover.Enabled = false;

                // New sources are created for each job, so a cancel from an earlier job cannot
                // affect this one.
                cancelJob = new System.Threading.CancellationTokenSource();
                forceCancel = new System.Threading.CancellationTokenSource();
                var ct = cancelJob.Token;
                var fct = forceCancel.Token;
                var status = new frmUpgradeStatus(targets.Count);
                status.CancelRequested += statusCancelRequested;
                status.Show();

                // These locals are captured by the task and carry over from clock to clock.
                // selected makes the force step run once. The credentials prefill later logins.
                // Once a broadcast upgrade is accepted, broadcastOK stays true for every later
                // target.
                bool selected = false;
                int total = 0;
                int errors = 0;
                int upgraded = 0;
                string username = null;
                string authPass = null;
                string privPass = null;
                bool broadcastOK = false;

                // The task is started with ct. ContinueWith has no options, so the summary runs
                // however the task ends, including when it is cancelled before it starts.
                Task.Factory.StartNew(() =>
                {
                    foreach (var target in targets)
                    {
                        if (ct.IsCancellationRequested)
                            break;
                        if (fct.IsCancellationRequested)
                            return;

                        // The warning must run on the UI thread, so Invoke is used with the status
                        // window as owner. The task blocks until the user answers, and Cancel logs
                        // this target as skipped.
                        if (target.BroadcastOnly && noDisco == false)
                        {
                            DialogResult res = DialogResult.Cancel;
                            this.Invoke((MethodInvoker)(() =>
                                {
                                    res = MessageBox.Show(status, "Attempting to upgrade a clock using broadcast messaging" + Environment.NewLine +
                                "may cause disruption to other clocks on the same network.",
                                "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                                }));
                            if(res == DialogResult.Cancel)
                            {
                                status.setup("Connection");
                                status.status(false, "Skipping broadcast upgrade");
                                status.update("Skipping broadcast upgrade", 0);
                                status.logSkip();
                                continue;
                            }
                            broadcastOK = true;
                        }

                        UpgradePlan plan = new UpgradePlan(this);

                        ClockConnection connection;
                        if (noDisco == false)
                        {
                            ClockConnectionInfo found = null;
                            // The code waits on the ping result, passing a timeout argument of
                            // 5000. A clock that answers refreshes the target's login info. A
                            // silent clock is dropped before total is incremented, so it does not
                            // appear in any count.
                            found = discoHelper.disco.Ping(target, 5000, ct).Result;
                            if (found != null)
                                target.update_login_info(found);
                            if (ct.IsCancellationRequested)
                                break;
                            if (fct.IsCancellationRequested)
                                return;

                            if (found == null)
                                continue;
                        }

                        // total counts only reachable targets. Later, skipped is worked out as
                        // total - errors - upgraded.
                        ++total;

                        // This runs on the first reachable target under force, and only when the
                        // archive has more than one section. With a single section, the enabled
                        // flags are left as they are.
                        if (force && selected == false && firmwareSet.sections.Count > 1)
                        {
                            firmwareSet.sections.ForEach(x => x.enabled = true);
                            selected = true;
                        }

                        // The plan is built for this clock from the archive. False means no
                        // section applies, and the target is counted as skipped.
                        if (!plan.develop(target, firmwareSet, force))
                        {
                            status.setup(plan.targetDescription);
                            status.status(false, "No relevant firmware");
                            status.update("No relevant firmware", 0);
                            status.logSkip();
                            continue;
                        }
                        // If no connection can be made, the target is passed over with no log
                        // entry and ends up counted as skipped.
                        connection = ClockDiscovery.GetClockConnection(target);
                        if (connection != null)
                        {
                            connection.BroadcastOK = broadcastOK;
                            // Blocks until the metadata refresh completes, before cancellation is
                            // checked and the login is shown.
                            connection.RefreshMetadata(ct).Wait();

                            if (ct.IsCancellationRequested || fct.IsCancellationRequested)
                            {
                                connection.Close(default(CancellationToken));
                                return;
                            }

                            // After one successful login, each later clock's login dialog is
                            // prefilled with the same credentials and with tryAdmin set.
                            var login = new CommonForms.frmLogin(connection);
                            if(username != null)
                            {
                                login.username = username;
                                login.authPass = authPass;
                                login.privPass = privPass;
                                login.tryAdmin = true;
                            }

                            DialogResult loginResult = DialogResult.Cancel;
                            // The dialog is shown modally over the status window, on the UI
                            // thread. The background task waits here until it is closed.
                            this.Invoke((MethodInvoker)(() =>
                            {
                                loginResult = login.ShowDialog(status);
                            }));

                            if (loginResult == DialogResult.OK)
                            {
                                status.setup(plan.targetDescription);

                                SnmpSet snmpSet = new SnmpSet();
                                // The DHCP flag is read with a null value as the query. The target
                                // is skipped only if Get returns 0 and the flag is true. A failed
                                // read lets the upgrade go on. Serial V3 connections and
                                // Alt-clicks bypass the check.
                                if (!skipDHCP && connection.connectionInfo.Protocol != ClockConnectionInfo.ProtocolSerialV3)
                                {
                                    snmpSet.Set("ipv4.dhcp.enable", null);
                                    if (connection.Get(snmpSet, default(CancellationToken)).Result == 0 &&
                                        snmpSet["ipv4.dhcp.enable"].Bool)
                                    {
                                        status.status(false, "Clock has a dynamic IPv4 address (DHCP)");
                                        status.update("Clock has a dynamic IPv4 address (DHCP)\n" +
                                            "Please set a static IP address.", 0);
                                        status.logSkip();
                                        connection.Close(default(CancellationToken));
                                        continue;
                                    }
                                }

                                var ver = new ClockConnectionInfo.NewVersionBreakdown(connection.connectionInfo.Model);
                                // A subDevice above zero from the model breakdown leads to this
                                // confirmation. Cancel skips the clock and closes the connection.
                                if (ver.subDevice > 0)
                                {
                                    if (MessageBox.Show(null, "Connected to clock via a non-admin port." + Environment.NewLine +
                                        "Upgrades should be performed via an admin port (ETH1 or USB) only." + Environment.NewLine +
                                        "Are you sure you want to continue?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) ==
                                        DialogResult.Cancel)
                                    {
                                        status.status(false, "Cancelled upgrade (non-admin port)");
                                        status.update("Cancelled upgrade\n" +
                                            "Connected to non-admin port.", 0);
                                        status.logSkip();
                                        connection.Close(default(CancellationToken));
                                        continue;
                                    }
                                }

                                // Credentials are stored for reuse only after the DHCP and port
                                // checks have passed.
                                username = plan.UserName = login.username;
                                authPass = plan.AuthPass = login.authPass;
                                privPass = plan.PrivPass = login.privPass;

                                // A plan with no steps is neither upgraded nor an error, so it
                                // counts as skipped.
                                if (plan.Count > 0)
                                {
                                    if (plan.execute(connection, login.username, status, fct))
                                        ++upgraded;
                                    else
                                    {
                                        // A failure caused by either cancellation stops the job
                                        // without counting an error.
                                        if (ct.IsCancellationRequested || fct.IsCancellationRequested)
                                        {
                                            connection.Close(default(CancellationToken));
                                            return;
                                        }
                                        ++errors;
                                    }
                                }
                            }
                            else if (loginResult == DialogResult.Cancel)
                            {
                                // A cancelled login during a job cancellation ends the job.
                                // Otherwise the target falls through to the close, uncounted, and
                                // is reported as skipped.
                                if (ct.IsCancellationRequested || fct.IsCancellationRequested)
                                {
                                    connection.Close(default(CancellationToken));
                                    return;
                                }
                            }
                            else
                                ++errors;

                            // The connection is closed under the hard token and waited on, so the
                            // clock is released before the next one starts.
                            connection.Close(fct).Wait();
                            if (ct.IsCancellationRequested)
                                break;
                            if (fct.IsCancellationRequested)
                                return;

                            // Pauses one second between clocks, but not after the last target.
                            if (target != targets.Last())
                                Thread.Sleep(1000);
                        }
                    }

                }, ct)
                    .ContinueWith(x =>
                    {
                        // For example, total 5, errors 1 and upgraded 3 give skipped 1 and the
                        // text "1 of 5 units failed to upgrade, 1 skipped.".
                        int skipped = total - errors - upgraded;
                        string skipMsg = skipped > 0 ? String.Format(", {0} skipped", skipped) : "";
                        if (errors > 0)
                            status.status(true, String.Format("{0} of {1} units failed to upgrade{2}.", errors, total, skipMsg));
                        else
                            status.status(true, String.Format("{0} units upgraded successfully{1}", upgraded, skipMsg));
                        // Clearing both sources tells the Force handler that nothing is left to
                        // abort, so the window may then close.
                        lock (cancelJob)
                        {
                            cancelJob = null;
                            forceCancel = null;
                        }
                        // After three seconds, the buttons are re-enabled and discovery is run
                        // again on the UI thread, unless the form is already disposed. Any
                        // exception raised there is swallowed.
                        System.Threading.Thread.Sleep(3000);
                        if(!this.IsDisposed)
                            this.Invoke((MethodInvoker)(() =>
                                {
                                    try
                                    {
                                        btnUpgrade.Enabled = true;
                                        btnDiscover.Enabled = true;
                                        discoHelper.btnDiscover_Click(null, null);
                                    }
                                    catch (Exception) { }
                                }));
                    });
            }
        }

        /// <summary>
        /// Each archive section type is turned into a label with its version, and types not listed
        /// add nothing. Several types share a label. Type 11 adds a second line once
        /// version_to_uint32 of its version reaches 51409412. Tester types set hasTester, which
        /// decides whether ProtocolSerialBT is added to the discovery mask.
        /// </summary>
        private void update_available_firmware()
        {
            TekArchive.Section loaderSec = null;
            bool hasTester = false;
            List<string> firmwareInfo = new List<string>();
            foreach (TekArchive.Section sec in firmwareSet.sections)
            {
                switch (sec.type)
                {
                    case 4:
                        firmwareInfo.Add(String.Format("GPS {0}", sec.version));
                        break;
                    case 9:
                    case 17:
                    case 18:
                    case 28:
                        firmwareInfo.Add(String.Format("Rx {0}", sec.version));
                        break;
                    case 8:
                        firmwareInfo.Add(String.Format("Loader {0}", sec.version));
                        break;
                    case 10:
                        firmwareInfo.Add(String.Format("EEPROM {0}", sec.version));
                        break;
                    case 5:
                        firmwareInfo.Add(String.Format("Loader {0}", sec.version));
                        break;
                    case 3:
                        firmwareInfo.Add(String.Format("Net {0}", sec.version));
                        break;
                    case 15:
                        firmwareInfo.Add(String.Format("Net {0}", sec.version));
                        break;
                    case 19:
                        firmwareInfo.Add(String.Format("TTM01-G/PTP {0}", sec.version));
                        break;
                    case 20:
                        firmwareInfo.Add(String.Format("Osc-Axiom {0}", sec.version));
                        break;
                    case 21:
                        firmwareInfo.Add(String.Format("NetCore {0}", sec.version));
                        break;
                    case 22:
                        firmwareInfo.Add(String.Format("PRPTP {0}", sec.version));
                        break;
                    case 23:
                        firmwareInfo.Add(String.Format("Loader {0}", sec.version));
                        break;
                    case 24:
                        firmwareInfo.Add(String.Format("Loader {0}", sec.version));
                        break;
                    case 6:
                        firmwareInfo.Add(String.Format("Net {0}", sec.version));
                        break;

                    case 11:
                        firmwareInfo.Add(String.Format("TNC100 {0}", sec.version));
                        if (ClockConnectionInfo.NewVersionBreakdown.version_to_uint32(sec.version) >= 51409412u)
                            firmwareInfo.Add(String.Format("NTS100 {0}", sec.version));
                        break;
                    case 12:
                        firmwareInfo.Add(String.Format("NTS02/03-E {0}", sec.version));
                        break;

                    case 7:
                        // Types 7 and 14 share loaderSec, so a section with the same version as
                        // the last one listed is not repeated. For example, type 7 at 1.0 followed
                        // by type 14 at 1.0 gives one TCG line, while 1.0 followed by 1.1 gives
                        // two.
                        if (loaderSec == null || loaderSec.version != sec.version)
                        {
                            firmwareInfo.Add(String.Format("TCG {0}", sec.version));
                            loaderSec = sec;
                        }
                        break;
                    case 13:
                        firmwareInfo.Add(String.Format("TCG {0}", sec.version));
                        break;
                    case 14:
                        if (loaderSec == null || loaderSec.version != sec.version)
                        {
                            firmwareInfo.Add(String.Format("TCG {0}", sec.version));
                            loaderSec = sec;
                        }
                        break;

                    case 26:
                        hasTester = true;
                        // Only the first tester section is listed, whichever of the two tester
                        // types it is.
                        if (firmwareInfo.Count(x => x.Contains("Tester")) == 0)
                            firmwareInfo.Add(String.Format("Tester {0}", sec.version));
                        break;
                    case 25:
                        hasTester = true;
                        if (firmwareInfo.Count(x => x.Contains("Tester")) == 0)
                            firmwareInfo.Add(String.Format("Tester {0}", sec.version));
                        break;

                    case 27:
                        firmwareInfo.Add(String.Format("NTSGX-Exp2 {0}", sec.version));
                        break;
                }
            }
            if (hasTester)
                discoHelper.discoMask |= ClockConnectionInfo.ProtocolSerialBT;
            else
                discoHelper.discoMask &= 0x7Fu;
            // The list box contents are replaced as a whole, so reloading does not leave lines
            // from the previous archive.
            lbFirmware.Items.Clear();
            lbFirmware.Items.AddRange(firmwareInfo.ToArray());
        }

        /// <summary>
        /// Scans the program's own executable backwards for a marker made of ident, comma-separated
        /// metadata of printable ASCII, and a closing ']'. The metadata holds the size and the
        /// source. The archive is taken to end where ident begins, so it is opened at that offset
        /// minus size. If nothing usable is found, the user is asked for a file.
        /// </summary>
        private void check_for_attached_firmware()
        {
            byte[] ident = { (byte)'t', (byte)'e', (byte)'k', (byte)'r', (byte)'o', (byte)'n', (byte)'[' };
            String path = Assembly.GetEntryAssembly().Location;
            FileInfo fileInfo = new FileInfo(path);
            FileStream file = File.OpenRead(path);
            byte[] scanBuf = new byte[1024 + 127];
            // A sliding window of up to 128 bytes, cleared for each chunk. A marker plus its
            // metadata therefore has to fit in 128 bytes.
            List<byte> lastBytes = new List<byte>(128);

            Console.WriteLine("Searching");
            bool found = false;
            int offs = (int)fileInfo.Length;
            // For a file of 3000 bytes, the chunks start at 1976 (1024 bytes read), at 952 (1151
            // read) and then at 0, where scanLen is 952 and 1079 bytes are read.
            while (offs > 0 && !found)
            {
                int scanLen = 1024;
                if (offs > scanLen)
                    offs -= scanLen;
                else
                {
                    scanLen = offs;
                    offs = 0;
                }
                file.Seek(offs, SeekOrigin.Begin);
                // each chunk also takes the start of the one after it, so a marker on the boundary is whole
                scanLen = file.Read(scanBuf, 0, scanLen + 127);
                lastBytes.Clear();
                for (int i = 0; i < scanLen; ++i)
                {
                    if (lastBytes.Count > 127)
                        lastBytes.RemoveAt(0);
                    lastBytes.Add(scanBuf[i]);
                    if (scanBuf[i] == (byte)']')
                    {
                        int j = lastBytes.Count - 1;
                        while (--j > 0 && lastBytes[j] >= 0x20 && lastBytes[j] <= 0x7E && !(found = ident.Compare(lastBytes.ToArray(), j)));
                        if (found)
                        {
                            // offs + i is the file offset of the ']', and the subtraction steps
                            // back to j. For example, offs 1000, i 500, a window of 20 and j 5
                            // give 1000 + 500 - 14 = 1486.
                            int firmStart = offs + i - (lastBytes.Count - 1 - j);
                            String source = "";
                            UInt32 size = 0;
                            // Steps past the seven bytes of ident. The metadata string then runs
                            // up to, but not including, the ']'.
                            j += 7;
                            String[] meta = System.Text.Encoding.ASCII.GetString(lastBytes.ToArray(), j, lastBytes.Count - (1 + j)).Split(',');
                            if (meta.Length > 1)
                            {
                                source = meta[1];
                            }
                            try
                            {
                                // Size is the first field. A value that is not a number becomes 0,
                                // which rejects this marker.
                                size = Convert.ToUInt32(meta[0]);
                            }
                            catch (Exception)
                            {
                                size = 0;
                            }
                            foreach (String item in meta)
                                Console.WriteLine("{0}/{1}:{2}", firmStart, size, item);
                            // A marker is used only with a positive size and the expected source
                            // tag. Otherwise found is reset and the scan goes on, looking for
                            // earlier markers.
                            if (size > 0 && source == "tek")
                            {
                                file.Seek(firmStart - size, SeekOrigin.Begin);
                                firmwareSet.Open(file);
                                update_available_firmware();
                                // This break leaves only the byte loop. The outer loop ends
                                // because found is still true.
                                break;
                            }
                            found = false;
                        }
                    }
                }
            }
            file.Close();
            // With no attached firmware, the load dialog opens with a null sender, so cancelling
            // it closes the form. Otherwise the Load button is hidden.
            if (firmwareSet.sections.Count == 0)
                btnLoad_Click(null, null);
            else
                btnLoad.Visible = false;
        }

        /// <summary>
        /// A null sender marks the automatic prompt at startup, where Cancel closes the form. If
        /// Open returns false, the displayed firmware list is left unchanged.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Upgrade Files|*.tek";
                DialogResult res = dlg.ShowDialog();
                if (res == DialogResult.OK)
                {
                    if (firmwareSet.Open(dlg.OpenFile()))
                        update_available_firmware();
                }
                else if (res == DialogResult.Cancel && sender == null)
                    Close();
            }
        }

        private void update_selected_clock_info(object sender, EventArgs e)
        {
            DiscoveryHelper.ClockInfo clockInfo = null;
            int i = -1;
            if (lvClocks.SelectedIndices.Count > 0)
            {
                // Only the first selected index is used, and the last row of the list is never
                // read as a clock here. The model and its netVersion, as eight hex digits, are
                // written to the console.
                i = lvClocks.SelectedIndices[0];
                if (i < lvClocks.Items.Count - 1)
                    clockInfo = lvClocks.Items[i].Tag as DiscoveryHelper.ClockInfo;
            }
            if (clockInfo != null)
            {
                var ver = new ClockConnectionInfo.NewVersionBreakdown(clockInfo.info.Model);
                Console.WriteLine("model={0} version={1:X8}", clockInfo.info.Model, ver.netVersion);
            }
            else
                Console.WriteLine("no clock selected");
        }

        private void AddClock_Click(object sender, EventArgs e)
        {
            var frm = new frmIPEntry("IP address entry", "Enter New IP Address", null);
            // Nothing is added if the dialog is cancelled or returns no address. The address is
            // passed to the helper as text.
            if (frm.ShowDialog() == DialogResult.OK && frm.Address != null)
            {
                discoHelper.ManualAdd(frm.Address.ToString());
            }
        }

        private void UniversalUpgrader_Shown(object sender, EventArgs e)
        {
            // Branding colours, logo and icon replace the designer's values, and the helper's
            // resize handling runs once on the final layout.
            ApplicationBranding branding = ApplicationBranding.Branding;

            btnLoad.BackColor = branding.ColorBrand;
            btnDiscover.BackColor = branding.ColorBrand;
            btnUpgrade.BackColor = branding.ColorBrand;
            btnQuit.BackColor = branding.ColorBrand;
            pictMainLogo.Image = branding.Logo;
            this.Icon = branding.WindowIcon;

            discoHelper.lvClocks_Resize(sender, e);
            if(branding.StringCopyright.ToLower().Contains("solrenor"))
            {
                if (!Settings.Default.HasAcceptedEULA)
                    llEula_LinkClicked(this, null);
            }
            else
            {
                flEULA.Visible = false;
            }
            // Declining the licence closes the form, and this check stops the firmware scan from
            // running on a closed form.
            if (!IsDisposed)
                this.check_for_attached_firmware();
        }

        /// <summary>
        /// Renames message box buttons 2 and 3 and leaves every other index as it is.
        /// </summary>
        void CustomButtonText(object sender, JR.Utils.GUI.Forms.FlexibleMessageBoxButtonTextEventArgs args)
        {
            switch (args.Index)
            {
                case 2:
                    args.Text = "Accept";
                    break;
                case 3:
                    args.Text = "Decline";
                    break;
            }
        }

        private void llEula_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The static event is attached only for the duration of this Show, so other message
            // boxes keep their default button text.
            JR.Utils.GUI.Forms.FlexibleMessageBox.GetCustomButtonText += CustomButtonText;
            var result = JR.Utils.GUI.Forms.FlexibleMessageBox.Show(this, Resources.License, "Confirm Eula", MessageBoxButtons.YesNo);
            JR.Utils.GUI.Forms.FlexibleMessageBox.GetCustomButtonText -= CustomButtonText;
            // Any result other than Yes, even from a later click on the link after an earlier
            // acceptance, records a refusal, saves it and closes the form.
            if (result != DialogResult.Yes)
            {
                Settings.Default.HasAcceptedEULA = false;
                Settings.Default.Save();
                this.Close();
            }
            else
            {
                Settings.Default.HasAcceptedEULA = true;
                Settings.Default.Save();
            }
        }
    }
}
