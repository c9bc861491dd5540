/*
 * Manages a WinForms ListView of network clocks. A discover button starts a background
 * ClockDiscovery search, and each clock it finds is passed to the form thread and merged into the
 * list in address order. When the search ends, rows the search did not report are re-queried or
 * dropped. Each row's Tag holds a ClockInfo; a null Tag marks the optional "add..." row. The list
 * can be saved to and loaded from a text stream with one address per line, and selection, click
 * and key handlers raise events so the host form decides what to do.
 */
using ExtensionMethods;
using ResHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Solrenor.Networking;
using Solrenor.Windows;
using CommonForms;

namespace Comms {
    /// <summary>
    /// Owns the ClockDiscovery instance and the selection timer, so disposing it releases both. Its
    /// constructor hooks only the discover button; the public list handlers further down are not
    /// attached here, so the host has to connect them to the ListView.
    /// </summary>
    internal class DiscoveryHelper : IDisposable {
        public event EventHandler<EventArgs> SelectionChanged;
        public event EventHandler<EventArgs> DoubleClickSelect;
        public event EventHandler<EventArgs> AddSelected;
        public event EventHandler<EventArgs> DiscoveryComplete;

        ResHelper F = new ResHelper("[find]SharedControls", true);
        
        Form form;
        ListView lvClocks;

        System.Windows.Forms.Timer selTimer;
        /// <summary>
        /// Blocks a second discovery while one is running. It is set in the click handler and
        /// cleared in the completion continuation on the form thread.
        /// </summary>
        public bool discoInProgress = false;
        /// <summary>
        /// Set whenever the user changes the selection. If this happens during a discovery,
        /// completion skips its own SelectionChanged, because the host has already been told.
        /// </summary>
        public bool selChanged = false;
        public ClockDiscovery disco = new ClockDiscovery();
        /// <summary>
        /// Passed to FindClocks as the protocol filter for each discovery run.
        /// </summary>
        public UInt32 discoMask = ClockConnectionInfo.ProtocolAny;
        /// <summary>
        /// Backing field for BulkMode. Assigning it directly changes rendering but skips the
        /// header, checkbox and width updates that the property setter does.
        /// </summary>
        public bool bulkMode = false;

        /// <summary>
        /// Per-row state kept in ListViewItem.Tag. Seen is cleared before each discovery and set
        /// again when the clock is reported or added. Manual keeps a row in the list even when a
        /// re-query gets no answer.
        /// </summary>
        public class ClockInfo {
            public ClockConnectionInfo info;
            public ClockInfo(ClockConnectionInfo info) {
                this.info = info;
                this.Seen = true;
                this.Manual = false;
            }
            
            public bool Seen { get; set; }
            public bool Manual { get; set; }
            public string BulkStatus { get; set; }
            public string Address {
                get {
                    int idx = info.RemoteAddress.LastIndexOf(':');
                    if (idx == -1) {
                        return info.RemoteAddress;
                    }
                    
                    return info.RemoteAddress.Substring(0, idx);

                }
            }
        }
        
        Button btnDiscover;

        public DiscoveryHelper(Form form_, ListView lv_, Button btn_) {
            this.form = form_;
            this.lvClocks = lv_;
            this.btnDiscover = btn_;
            this.btnDiscover.Click += btnDiscover_Click;
        }
        
        bool disposed = false;
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);           
        }

        /// <summary>
        /// The disposed flag makes repeat calls do nothing. The timer and discovery object are
        /// released only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposed)
                return;

            if (disposing) {
                if (selTimer != null) {
                    selTimer.Dispose();
                }
                disco.Dispose();
            }
            disposed = true;
            
        }

        /// <summary>
        /// The list width at the last SetColumnWidths call. The Resize handler compares against it,
        /// and the starting value of -1 makes the first resize always recompute.
        /// </summary>
        private int oldWidth = -1;
        /// <summary>
        /// The setter acts only on a real change. Switching relabels column 1 (serial or address)
        /// and, if present, column 3. It then re-renders every row through refresh_displayed_data,
        /// toggles checkboxes and re-fits the columns. Setting the current value does nothing.
        /// </summary>
        public bool BulkMode {
            get {
                return bulkMode;
            }

            set {
                if (!bulkMode && value) {
                    bulkMode = true;
                    // Columns 0 to 2 are indexed without checks; column 3 is checked for each time
                    // because it is optional.
                    lvClocks.Columns[1].Text = F.S("discovery.clock_list.column_header.serial", "Serial");
                    if(lvClocks.Columns.Count > 3)
                        lvClocks.Columns[3].Text = F.S("discovery.clock_list.column_header.bulk_config", "Bulk Config");
                    foreach (ListViewItem i in lvClocks.Items) {
                        refresh_displayed_data(i);
                    }
                    lvClocks.CheckBoxes = true;
                    SetColumnWidths(true);
                } else if (bulkMode && !value) {
                    bulkMode = false;
                    lvClocks.Columns[1].Text = F.S("discovery.clock_list.column_header.address", "Address");
                    if (lvClocks.Columns.Count > 3)
                        lvClocks.Columns[3].Text = F.S("discovery.clock_list.column_header.status", "Status");
                    foreach (ListViewItem i in lvClocks.Items) {
                        refresh_displayed_data(i);
                    }
                    lvClocks.CheckBoxes = false;
                    SetColumnWidths(true);
                }
            }
        }

        #region Discovery
        /// <summary>
        /// Starts one discovery run. Every found clock reaches the list through on_clock_found
        /// while the search runs. When the FindClocks task ends, the continuation runs off the form
        /// thread, so all UI work there goes through form.Invoke.
        /// </summary>
        public void btnDiscover_Click(object sender, EventArgs e) {
            if (discoInProgress) {
                return;
            }
            // The sender may not be a Button when this is called directly, so nothing is disabled.
            // The continuation still re-enables btnDiscover.
            Button btnSender = sender as Button;
            if (btnSender != null) {
                btnSender.Enabled = false;
            }
            discoInProgress = true;
            selChanged = false;
            
            
            // Clearing Seen lets refresh_clock_list find the rows this run did not report.
            foreach (ListViewItem i in lvClocks.Items) {
                if (i.Tag is ClockInfo) {
                    (i.Tag as ClockInfo).Seen =  false;
                }
            }

            disco.FindClocks(discoMask, 250, 4, on_clock_found)
                 .ContinueWith(x => {
                     // Invoke throws once the form is gone, and the catch below swallows that so
                     // the continuation ends quietly.
                     try {
                         form.Invoke(new MethodInvoker(delegate {
                             discoInProgress = false;
                             btnDiscover.Enabled = true;
                             // The list is reconciled before the events fire, so handlers see the
                             // final rows.
                             refresh_clock_list();

                             if (!selChanged && SelectionChanged != null) {
                                 SelectionChanged(this, EventArgs.Empty);
                             }

                             if (DiscoveryComplete != null) {
                                 DiscoveryComplete(this, EventArgs.Empty);
                             }
                             
                             // clear_list adds an "add..." row only when AddSelected has a
                             // handler. That row has to be discounted: with a handler, fewer than
                             // 2 items means no clocks; without one, fewer than 1. Example: add
                             // row plus one found clock gives 2, so no message.
                             if (lvClocks.Items.Count < (AddSelected == null ? 1 : 2)) {
                                 var msg = new StringBuilder();
                                 if (AddSelected == null) {
                                     // The text is split on '\n' and each piece is added with
                                     // AppendLine, so the dialog gets the platform newline.
                                     foreach (string m in F.S("window.discovery_no_clocks_found.message.no_add_selected", "Discovery did not find any clocks,\nPlease check network and firewall settings.\n").Split('\n')) {
                                         msg.AppendLine(m);
                                     }
                                 } else {
                                     foreach (string m in F.S("window.discovery_no_clocks_found.message.add_selected",
                                                                "Discovery did not find any clocks,\nPlease check network and firewall settings.\nOr try manually enter target address by double clicking \"add...\".").Split('\n')) {
                                         msg.AppendLine(m);
                                     }
                                 }
                                 using (frmSimpleMessage frm = new frmSimpleMessage(SystemIcons.Exclamation, 
                                                                                    F.S("window.discovery_no_clocks_found.heading","No Clocks Found"), 
                                                                                    msg.ToString(),
                                                                                    F.S("button.ok","Ok"))) {
                                     frm.ShowDialog(form);
                                 }
                             }
                         }));
                     } catch {} // Form is closed.
                 });
        }



        /// <summary>
        /// Reconciles rows the last discovery did not report. Rows without a ClockInfo are skipped.
        /// Boot loader protocol rows are dropped outright. Every other unseen row is queried
        /// directly: an answer updates its texts in place, and no answer removes it unless it is
        /// Manual.
        /// </summary>
        public void refresh_clock_list() {
            var forRemoval = new List<ListViewItem>();
            foreach (ListViewItem i in lvClocks.Items) {
                var cinfo = i.Tag as ClockInfo;
                if (cinfo == null || cinfo.Seen) {
                    continue;
                }
                if (cinfo.info.Protocol == ClockConnectionInfo.ProtocolBootLoader || cinfo.info.Protocol == ClockConnectionInfo.ProtocolBootLoader2) {
                    forRemoval.Add(i);
                    continue;
                }
                var query = disco.QueryClock(cinfo.info.Protocol, cinfo.info.RemoteAddress, 1);
                // Result waits for the query, so each unseen clock holds up the calling thread;
                // during discovery that is the form thread inside Invoke.
                var info = query.Result;
                if (info != null) {
                    cinfo.info.update(info);
                    // Bulk mode shows name and serial in the first two columns and empties column
                    // 3. Address mode shows the identifier, host and status.
                    if (bulkMode) {
                        i.SubItems[0].Text = cinfo.info.Name != null ? cinfo.info.Name : F.S("discovery.clock_list.default.name", "<name>");
                        i.SubItems[1].Text = cinfo.info.ClockSerial != null ? cinfo.info.ClockSerial : F.S("discovery.clock_list.default.serial", "<serial>");
                        i.SubItems[2].Text = cinfo.info.Model != null ? cinfo.info.Model : "";
                        if(i.SubItems.Count > 3)
                            i.SubItems[3].Text = "";
                    } else {
                        i.SubItems[0].Text = DiscoveryHelper.clock_identifier(cinfo.info);
                        i.SubItems[1].Text = cinfo.Address;
                        i.SubItems[2].Text = cinfo.info.Model != null ? cinfo.info.Model : "";
                        if (i.SubItems.Count > 3)
                            i.SubItems[3].Text = cinfo.info.Status != null ? cinfo.info.Status : "";
                    }
                } else if (!cinfo.Manual) {
                    forRemoval.Add(i);
                }
            }

            // Removal happens after the loop because removing items while enumerating
            // lvClocks.Items would break the enumeration.
            foreach (ListViewItem i in forRemoval) {
                lvClocks.Items.Remove(i);
            }
            SetColumnWidths(true);
        }
        
        /// <summary>
        /// Called by the discovery for each clock found, on a thread other than the form's. Invoke
        /// runs add_clock_to_list on the form thread and waits for it. Errors from a closing form
        /// are swallowed, and the return value is false in every case.
        /// </summary>
        public bool on_clock_found(ClockConnectionInfo clock) {
            if (form != null && !form.IsDisposed) {
                try {
                    form.Invoke(new MethodInvoker(delegate {
                        add_clock_to_list(clock, false);
                    }));

                }
                catch {}
            }
            return false;
        }

        
        /// <summary>
        /// Builds the first-column label. Name "Lobby" with serial "A123" gives "A123 : Lobby"; a
        /// name that already contains the serial, such as "A123-Lobby", is used alone; a serial
        /// alone is used as is. Without a serial, even a set name gives the localized unknown-name
        /// text. The port name from the parsed model is always added in brackets.
        /// </summary>
        public static string clock_identifier(ClockConnectionInfo info) {
            var id = new StringBuilder();
            // The method is static and cannot use the instance field, so it creates its own
            // ResHelper.
            ResHelper F = new ResHelper("[find]SharedControls", true);
            ClockConnectionInfo.NewVersionBreakdown nvb = new ClockConnectionInfo.NewVersionBreakdown(info.Model);
            if ((info.Name != null && info.Name.Length > 0) && (info.ClockSerial != null && info.ClockSerial.Length > 0)) {
                if (info.Name.ToString().Contains(info.ClockSerial.ToString())) {
                    id.Append(info.Name);
                }
                else {
                    id.Append(info.ClockSerial + " : " + info.Name);
                }
            } else if (info.ClockSerial != null && info.ClockSerial.Length > 0) {
                id.AppendFormat("{0}", info.ClockSerial);
            } else {
                id.Append(F.S("discovery.clock_info.unknown_name", "name?"));
            }
            
            id.AppendFormat(" ({0})", EthernetPorts.Name(nvb.subDevice));
            return id.ToString();
        }

        /// <summary>
        /// Computes the four column texts for the current mode and writes them only when at least
        /// one differs from what is shown, so unchanged rows are left as they are. Rows without a
        /// ClockInfo, such as "add...", are ignored.
        /// </summary>
        public void refresh_displayed_data(ListViewItem i) {
            ClockInfo cinfo = i.Tag as ClockInfo;
            if (cinfo == null) {
                return;
            }
            string addr = "";
            string model = cinfo.info.Model != null ? cinfo.info.Model : "";
            string status = "";
            string id = "";
            
            if (bulkMode) {
                id = (cinfo.info.Name != null ? cinfo.info.Name : F.S("discovery.clock_list.default.name", "<name>"));
                addr = cinfo.info.ClockSerial != null ? cinfo.info.ClockSerial : F.S("discovery.clock_list.default.serial", "<serial>");
                status = cinfo.BulkStatus;
            } else {
                addr = cinfo.Address;
                id =  DiscoveryHelper.clock_identifier(cinfo.info);
                if (cinfo.info.BroadcastOnly) {
                    // Broadcast-only clocks get a prefix, e.g. "Broadcast Only, Online", or
                    // "Broadcast Only, " when Status is null.
                    status = F.S("discovery.status.broadcast_only", "Broadcast Only") + ", " + (cinfo.info.Status != null ? cinfo.info.Status : "");
                } else {
                    status = cinfo.info.Status != null ? cinfo.info.Status : "";
                }
            }

            // Column 3 is compared only when the list has it, matching the guarded write below.
            if (id != i.SubItems[0].Text || 
                addr != i.SubItems[1].Text || 
                i.SubItems[2].Text != model || 
                (i.SubItems.Count > 3 && i.SubItems[3].Text != status)) {

                i.SubItems[0].Text = id;
                i.SubItems[1].Text = addr;
                i.SubItems[2].Text = model;
                if (i.SubItems.Count > 3)
                    i.SubItems[3].Text = status;

                if (cinfo.info.BroadcastOnly) {
                    // Per-sub-item colours take effect only when UseItemStyleForSubItems is false,
                    // which is why it is cleared before the address turns red.
                    i.UseItemStyleForSubItems = false;
                    i.SubItems[1].ForeColor = Color.Red;
                } else {
                    i.UseItemStyleForSubItems = true;
                }
            }
        }

        public void update_address(string oldAddress, string newAddress) {
            foreach (ListViewItem i in lvClocks.Items) {
                var cinfo = i.Tag as ClockInfo;
                if (cinfo == null) {
                    continue;
                }
                string info_addr_str = cinfo.info.RemoteAddress;
                int info_addr_idx = info_addr_str.LastIndexOf(':');
                string info_addr = info_addr_idx != -1 ? info_addr_str.Substring(0, info_addr_idx) : info_addr_str;
                
                if (info_addr == oldAddress) {
                    if (info_addr_idx != -1) {
                        cinfo.info.RemoteAddress = string.Format("{0}:{1}", newAddress, cinfo.info.RemoteAddress.Substring(info_addr_idx + 1));
                    } else {
                        cinfo.info.RemoteAddress = newAddress;
                    }

                    IPAddress localAddr;
                    // The local host is the text before the first colon; if it does not parse,
                    // null is passed on to is_on_local_network.
                    if (!IPAddress.TryParse(cinfo.info.LocalAddress.Split(':').First(), out localAddr)) {
                        localAddr = null;
                    }

                    IPAddress newIP;
                    if (IPAddress.TryParse(newAddress, out newIP)) {
                        // Set only if the clock is flagged LocalNetwork and the new IP is not on
                        // the local network. If newAddress does not parse as an IP, the flag is
                        // left unchanged.
                        cinfo.info.BroadcastOnly = !ClockDiscovery.is_on_local_network(newIP, localAddr) && cinfo.info.LocalNetwork;
                    }
                }
                refresh_displayed_data(i);
            }
        }

        

        #endregion

        #region Public List Interaction
        public void update_clock_info() {
            foreach (ListViewItem item in lvClocks.Items) {
                refresh_displayed_data(item);
            }
        }

        /// <summary>
        /// Rows are matched by ClockConnectionInfo.CompareTo, not by address. Only address,
        /// broadcast flag and status are copied before re-rendering.
        /// </summary>
        public void update_clock_info(ClockConnectionInfo info) {
            foreach (ListViewItem item in lvClocks.Items) {
                ClockInfo cinfo = item.Tag as ClockInfo;
                if (cinfo != null && cinfo.info.CompareTo(info) == 0) {
                    cinfo.info.RemoteAddress = info.RemoteAddress;
                    cinfo.info.BroadcastOnly = info.BroadcastOnly;
                    cinfo.info.Status = info.Status;
                    refresh_displayed_data(item);
                }
            }
        }

        public void add_clock_to_list(ClockConnectionInfo info, bool manual) {
            ListViewItem lvItem = null;
            int idx = -1;
            int addrIdx = info.RemoteAddress.LastIndexOf(':');
            string newAddr = addrIdx != -1 ? info.RemoteAddress.Substring(0, addrIdx) : info.RemoteAddress;
            foreach (ListViewItem i in lvClocks.Items) {
                var test = i.Tag as ClockInfo;
                if (test != null) {
                    if (test.Address.CompareTo(newAddr) < 0) {
                        idx = i.Index;
                    }
                    if (lvItem == null && test.info.CompareTo(info) == 0) {
                        lvItem = i;
                    }
                }
            }
            if (lvItem == null) {
                // One empty string per column makes sure every sub-item that
                // refresh_displayed_data and SetColumnWidths index is present.
                lvItem = new ListViewItem(new string[lvClocks.Columns.Count]);
                lvItem.Tag = new ClockInfo(info);
                idx = idx + 1;
                lvClocks.Items.Insert(idx, lvItem);
            }
            (lvItem.Tag as ClockInfo).info.update(info);
            (lvItem.Tag as ClockInfo).Seen = true;
            
            if (manual) {
                (lvItem.Tag as ClockInfo).Manual = true;
            }

            refresh_displayed_data(lvItem);
        }


        /// <summary>
        /// Reads a clock list and starts a network query for each valid address, then waits for the
        /// replies in the order they finish and adds each answering clock on the form thread.
        /// Returns (address lines accepted, clocks added), or null if the stream cannot be read.
        /// The caller is blocked until all queries end.
        /// </summary>
        public Tuple<int, int> load_clock_list(Stream src, CancellationToken ct = new CancellationToken()) {
            if (!src.CanRead) { return null; }
            var reader = new StreamReader(src);
            int count = 0;
            int added = 0;
            var queries = new List<Task<ClockConnectionInfo>>();
            try {
                while (!reader.EndOfStream) {
                    var line = reader.ReadLine().Trim();
                    // Blank lines and lines starting with '#', such as the header written by
                    // save_clock_list, are skipped.
                    if (line.Length == 0 || line[0] == '#') {
                        continue;
                    }
                    var entryParams = new Dictionary<string, string>();
                    int lastIdx = 0;
                    while (lastIdx < line.Length) {
                        int idx = line.IndexOf(' ', lastIdx);
                        if (idx == -1 || line.Substring(lastIdx).StartsWith("name:")) {
                            idx = line.Length;
                        }
                        var kvp = line.Substring(lastIdx, idx - lastIdx);
                        int colIdx = kvp.IndexOf(':');
                        if (colIdx < 0) {
                            entryParams["address"] = kvp;
                        } else {
                            entryParams[kvp.Substring(0, colIdx).Trim()] = kvp.Substring(colIdx + 1).Trim();
                        }
                        lastIdx = idx + 1;
                    }

                    IPAddress tmpIP;
                    // Only lines whose address parses as an IP are counted, and the parsed form is
                    // what gets queried.
                    if (entryParams.ContainsKey("address") && IPAddress.TryParse(entryParams["address"], out tmpIP)) {
                        ++count;
                        queries.Add(disco.QueryClock(ClockConnectionInfo.ProtocolNetwork, tmpIP.ToString(), ct));
                    }
                }
            } catch { }

            // WaitAny returns the index of a finished task, and that task is removed afterwards so
            // the next wait covers only the rest. After cancellation, or for a cancelled query,
            // Result is not read.
            while (queries.Count > 0) {
                int waitRet = Task.WaitAny(queries.ToArray());
                if (!ct.IsCancellationRequested && !queries[waitRet].IsCanceled) {
                    var info = queries[waitRet].Result;
                    if (info != null) {
                        // Invoke is synchronous, so added holds its final value by the time the
                        // tuple is built.
                        form.Invoke(new MethodInvoker(delegate {
                            ++added;
                            add_clock_to_list(info, false);
                        }));
                    }
                }
                queries.RemoveAt(waitRet);
            }

            return new Tuple<int, int>(count, added);
        }

        /// <summary>
        /// Writes a header comment and then one line per clock whose host parses as an IP, in the
        /// format load_clock_list reads. Name comes last so a name with spaces survives a reload,
        /// and the serial is used when the name is empty. The writer is flushed but not disposed,
        /// so the stream stays open for the caller.
        /// </summary>
        public bool save_clock_list(Stream dest, string company) {
            if (!dest.CanWrite) { return false; }
            var writer = new StreamWriter(dest);
            writer.WriteLine(String.Format("# {0} Config Clock IP Address List", company));
            foreach (ListViewItem item in lvClocks.Items) {
                var cinfo = item.Tag as ClockInfo;

                if (cinfo != null && cinfo.info.RemoteAddress != null) {
                    if ((cinfo.info.Protocol & ClockConnectionInfo.ProtocolV3) != 0) {
                        var idBytes = new List<byte>();
                        foreach (char c in cinfo.info.ClockId) {
                            // Each char of ClockId is cut to its low byte, and BitConverter writes
                            // the bytes as dash-separated hex pairs.
                            idBytes.Add((byte) c);
                        }
                        IPAddress connAddr;
                        if (IPAddress.TryParse(cinfo.info.RemoteAddress.Split(':').First(), out connAddr)) {
                            writer.WriteLine("{0} protocol:3 uniqueID:{1} name:{2}", connAddr.ToString(), BitConverter.ToString(idBytes.ToArray()), !string.IsNullOrEmpty(cinfo.info.Name) ? cinfo.info.Name : cinfo.info.ClockSerial);
                        }
                    } else {
                        UInt32 uid = 0;
                        // The chars after the first are packed most-significant first, e.g. chars
                        // with codes 1 and 2 give (1 << 8) | 2 = 258.
                        foreach (char c in cinfo.info.ClockId.Substring(1/* remove the 'U'*/)) {
                            uid <<= 8;
                            uid |= c;
                        }
                        IPAddress connAddr;
                        if (IPAddress.TryParse(cinfo.info.RemoteAddress.Split(':').First(), out connAddr)) {
                            writer.WriteLine("{0} uniqueID:{1} name:{2}", connAddr.ToString(), uid, !string.IsNullOrEmpty(cinfo.info.Name) ? cinfo.info.Name : cinfo.info.ClockSerial);
                        }
                    }
                }
            }
            writer.Flush();
            return true;
        }
        #endregion
        /// <summary>
        /// Shows a cancellable progress dialog while the address is queried. On success the
        /// continuation closes the dialog and adds the clock as Manual; on failure it shows the
        /// failure text in the same dialog. The dialog is disposed when the using block ends.
        /// </summary>
        public void ManualAdd(string address) {
            var cts = new CancellationTokenSource();
            var ct = cts.Token;
            using (var store = new Solrenor.Windows.CommsActionInProgress(cts,
                                                                        R.S("window.manual_add.heading", "Add Clock"), 
                                                                        R.S("window.manual_add.message", "Contacting {address}").Replace("\n", Environment.NewLine).FormatWith(new { address }))) {
                //get device info
                disco.QueryClock(ClockConnectionInfo.ProtocolNetwork, address, ct).ContinueWith(x => {
                    form.Invoke(new MethodInvoker(delegate {
                        // The exception is checked first because reading Result on a faulted task
                        // throws.
                        if (x.Exception == null && x.Result != null) {
                            store.Close();
                            add_clock_to_list(x.Result, true);
                        } else {
                            store.Result(R.S("window.manual_add.result.fail", "Unable to contact clock at address {address}.").FormatWith(new {address}));
                        }
                    }));
                }); 
                form.Invoke(new MethodInvoker(delegate {
                    store.ShowDialog(form);
                }));
                
            }
        }
        
        /// <summary>
        /// Only ClockInfo rows are removed, so the "add..." row stays. They are collected first
        /// because removing items changes SelectedItems during the loop.
        /// </summary>
        public void RemoveSelected() {
            var forRemoval = new List<ListViewItem>();
            for (int i = 0; i < lvClocks.SelectedIndices.Count; ++i) {
                if (lvClocks.SelectedItems[i].Tag is ClockInfo) {
                    forRemoval.Add(lvClocks.SelectedItems[i]);
                }
            }
            foreach (ListViewItem i in forRemoval) {
                lvClocks.Items.Remove(i);
            }
        }

        /// <summary>
        /// A selection raises SelectionChanged at once and cancels any pending timer. A deselection
        /// starts a 100 ms timer instead. Moving the selection between rows fires a deselect and
        /// then a select, and the timer makes that give one event rather than two.
        /// </summary>
        public void lvClocks_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e) {
            selChanged = true;
            if (e.IsSelected) {
                if (selTimer != null) {
                    selTimer.Stop();
                }
                selTimer = null;
                if (SelectionChanged != null) {
                    SelectionChanged(this, EventArgs.Empty);
                }
            } else {
                if (selTimer != null) {
                    selTimer.Stop();
                }
                selTimer = new System.Windows.Forms.Timer();
                selTimer.Interval = 100;
                selTimer.Tick += SelTimer_Tick;
                selTimer.Start();
            }
        }

        /// <summary>
        /// Fires only if nothing is selected when the delay ends. The timer then stops and the
        /// field is cleared so the next deselection starts fresh.
        /// </summary>
        public void SelTimer_Tick(object sender, EventArgs e) {
            if (lvClocks.SelectedIndices.Count == 0 && SelectionChanged != null) {
                SelectionChanged(this, EventArgs.Empty);
            }
            selTimer.Stop();
            selTimer = null;
        }

        /// <summary>
        /// Fixed mode needs four columns: the width minus 5 and column 1 is split 25% / remainder /
        /// 30% across columns 0, 2 and 3. Width 505 with column 1 at 100 gives 100, 180 and 120.
        /// Auto mode measures the header and every cell plus 5 px, then scales the columns to fill
        /// width minus 5, never going below a measured width. Measured 100, 50, 50 in 405 px gives
        /// 200, 100, 100.
        /// </summary>
        public void SetColumnWidths(bool auto) {
            oldWidth = lvClocks.Width;

            if (!auto) {
                int totalWidth = lvClocks.Width - 5 - lvClocks.Columns[1].Width;
                int addrWidth = (int)(totalWidth * 0.25);
                int statWidth = (int)(totalWidth * 0.3);
                int modelWidth = totalWidth - (statWidth + addrWidth);
                lvClocks.Columns[0].Width = addrWidth;
                lvClocks.Columns[2].Width = modelWidth;
                lvClocks.Columns[3].Width = statWidth;
                return;
            }
            float[] colWidths = new float[lvClocks.Columns.Count];
            
            Graphics g = lvClocks.CreateGraphics();

            for (int i = 0; i < lvClocks.Columns.Count; ++i) {
                colWidths[i] = g.MeasureString(lvClocks.Columns[i].Text, lvClocks.Font).Width + 5;
            }
            foreach (ListViewItem item in lvClocks.Items) {
                for (int i = 0; i < lvClocks.Columns.Count; ++i) {
                    float width = g.MeasureString(item.SubItems[i].Text, lvClocks.Font).Width + 5;
                    if (bulkMode && i == 0) {
                        // In bulk mode column 0 also holds a checkbox, so the width of "XX" is
                        // added to leave room for it.
                        width += g.MeasureString("XX", lvClocks.Font).Width;
                    }
                    if (width > colWidths[i]) {
                        colWidths[i] = width;
                    }
                }
            }
            g.Dispose();
            var sum = colWidths.Sum(); // Where we adjust values, include required width to avoid truncation
            for (int i = 0; i < lvClocks.Columns.Count; ++i) {
                float adjusted = (colWidths[i] / sum) * (lvClocks.Width - 5);
                if (adjusted < colWidths[i]) {
                    adjusted = colWidths[i];
                } 
                lvClocks.Columns[i].Width = (int)Math.Round(adjusted); 
            }
        }

        /// <summary>
        /// The recalculation is skipped when only the height changed, because SetColumnWidths
        /// records the width it last used.
        /// </summary>
        public void lvClocks_Resize(object sender, EventArgs e) {
            if (lvClocks.Width != oldWidth) {
                SetColumnWidths(true);
            }
        }

        /// <summary>
        /// Enter on a clock row raises DoubleClickSelect with the original sender and args, and on
        /// the "add..." row raises AddSelected. Handled stops the key from being processed further.
        /// </summary>
        public void lvClocks_KeyPress(object sender, KeyPressEventArgs e) {
            if (e.KeyChar == '\r' && lvClocks.SelectedItems.Count > 0) {
                if (lvClocks.SelectedItems[0].Tag is ClockInfo) {
                    if (DoubleClickSelect != null) {
                        DoubleClickSelect(sender, e);
                    }
                } else {
                    if (AddSelected != null) {
                        AddSelected(this, new EventArgs());
                    }
                }
                e.Handled = true;
            }
        }
        public void lvClocks_Click(object sender, EventArgs e) {
            // The hit test uses the current mouse position, because Click carries no coordinates.
            // A row with a null Tag is the "add..." row.
            Point pt = lvClocks.PointToClient(new Point(Control.MousePosition.X, Control.MousePosition.Y));
            ListViewItem sel_item = lvClocks.GetItemAt(pt.X, pt.Y);
            if (sel_item != null && sel_item.Tag == null) {
                if (AddSelected != null) {
                    AddSelected(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The "add..." row is ignored here. With no selection at all, DoubleClickSelect is still
        /// raised.
        /// </summary>
        public void lvClocks_DoubleClick(object sender, EventArgs e) {
            if (lvClocks.SelectedIndices.Count > 0) {
                int index = lvClocks.SelectedIndices[0];
                if (!(lvClocks.Items[index].Tag is ClockInfo)) {
                    return;
                }
            }
            if (DoubleClickSelect != null) {
                DoubleClickSelect(sender, e);
            }
        }
        
        /// <summary>
        /// The "add..." row is added only when AddSelected has a handler, marked by a null Tag, and
        /// is the row the discovery completion count discounts.
        /// </summary>
        public void clear_list() {
            lvClocks.Items.Clear();
            if (AddSelected != null) {
                ListViewItem lvItem = new ListViewItem(new string[lvClocks.Columns.Count]);
                lvItem.SubItems[0].Text = R.S("discover.clock_list.special.add", "add...");
                lvItem.Font = new Font(lvClocks.Font, FontStyle.Underline);
                lvItem.Tag = null;
                lvClocks.Items.Add(lvItem);
            }
        }
    }
}
