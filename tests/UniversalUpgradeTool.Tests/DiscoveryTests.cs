using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Comms;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    [Collection("UI")]
    public class DiscoveryTests
    {
        // Job 1 from the main window, in the private network: Discover lists the clocks and drops gone ones, says
        // "No Clocks Found" when none answers, and Enter on the "add..." row asks for an address (refusing malformed
        // ones) and adds the clock that answers at it (here on loopback, as README's "Trying the jobs" does it).
        [Fact]
        public void DiscoverNoClocksFoundAndAddByIpFromTheMainWindow()
        {
            IDisposable added = null;
            using (var a = FakeClocks.StartInNetwork("address=10.8.0.2,module_serial=5001,name=MC7001 lab,model=MULTISYNC 3.10r1"))
            using (var b = FakeClocks.StartInNetwork("address=10.8.0.3,module_serial=5002,name=GM 7002,model=NTS03G [3.18b2,1.02],sub1=3.18b2,sub1_state=1"))
            try
            {
                // The callback runs again and again. step advances only after a branch has acted,
                // so each step waits for its own condition.
                int step = 0;
                Ui.MainWindow(ArchiveTests.Make(11, "3.12r1", new byte[1]), (main, forms) =>
                {
                    var lv = Ui.Named<ListView>(main, "lvClocks");
                    var discover = Ui.Named<Button>(main, "btnDiscover");
                    var clocks = lv.Items.Cast<ListViewItem>().Where(i => i.Tag != null).ToArray();
                    var none = Ui.Find(forms, "No Clocks Found");
                    var entry = Ui.Find(forms, "IP address entry");
                    // Discover is disabled while a search runs; skip those calls unless a modal
                    // window caused it.
                    if (!discover.Enabled && none == null && entry == null) // a modal window disables it too
                        return;
                    if (step == 0)
                        discover.PerformClick();
                    else if (step == 1)
                    {
                        Assert.Equal(2, clocks.Length);
                        Assert.Equal(new[] { "5001 : MC7001 lab (ADMIN/ETH1)", "10.8.0.2", "MULTISYNC 3.10r1" },
                            clocks[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
                        Assert.Equal("10.8.0.3", clocks[1].SubItems[1].Text);
                        Assert.Equal("NTS03G [3.18b2,1.02]", clocks[1].SubItems[2].Text);
                        Assert.Contains(Tuple.Create(1u, 0x03126202u), ((DiscoveryHelper.ClockInfo)clocks[1].Tag).info.subDeviceVersions); // sub1 3.18b2
                        // Disposing stops this clock. The using's later Dispose does nothing,
                        // because Running clears its process.
                        b.Dispose();
                        discover.PerformClick();
                    }
                    else if (step == 2)
                    {
                        Assert.Equal("10.8.0.2", clocks.Single().SubItems[1].Text);
                        a.Dispose();
                        discover.PerformClick();
                    }
                    else if (step == 3 && none != null)
                    {
                        Assert.Empty(clocks);
                        // The message text sits one level down, inside the window's child
                        // controls.
                        Assert.Contains(none.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()), c => c.Text.StartsWith("Discovery did not find any clocks"));
                        Ui.Button(none, "Ok").PerformClick();
                    }
                    else if (step == 4 && none == null)
                    {
                        // Start, not StartInNetwork: a loopback address is reached from this
                        // namespace.
                        added = FakeClocks.Start("address=127.0.0.2,module_serial=5101,name=MC7101 bench");
                        // The row without a Tag is the "add..." row.
                        lv.Items.Cast<ListViewItem>().Single(i => i.Tag == null).Selected = true;
                        // OnKeyPress is protected, hence reflection. BeginInvoke lets this
                        // callback return before Enter opens the modal entry window.
                        main.BeginInvoke((MethodInvoker)(() => typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(lv, new object[] { new KeyPressEventArgs('\r') })));
                    }
                    else if (step == 5 && entry != null)
                    {
                        var text = entry.Controls.OfType<TextBox>().Single();
                        // A three-part address and an octet over 255 are both refused, and the
                        // dialog stays open with no result.
                        foreach (var bad in new[] { "127.0.0", "127.0.0.256" })
                        {
                            text.Text = bad;
                            Ui.Button(entry, "OK").PerformClick();
                            Assert.Equal(DialogResult.None, entry.DialogResult);
                        }
                        text.Text = "127.0.0.2";
                        Ui.Button(entry, "OK").PerformClick();
                    }
                    else if (step == 6 && clocks.Length == 1)
                    {
                        Assert.Equal(new[] { "5101 : MC7101 bench (ADMIN/ETH1)", "127.0.0.2" }, clocks[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).Take(2));
                        main.Close();
                    }
                    else
                        return;
                    step++;
                }, 60000);
            }
            finally
            {
                // The clock is started inside the callback, so it is stopped here even when an
                // assertion fails.
                if (added != null)
                    added.Dispose();
            }
        }

        // Infos that CompareTo finds equal (the same module serial, reached at two addresses) hash alike.
        [Fact]
        public void EqualClockInfosHashAlike()
        {
            // Names and addresses differ; only ModuleSerial matches.
            var a = new ClockConnectionInfo(ClockConnectionInfo.ProtocolNetworkV3, "SC5301") { ModuleSerial = "5301", RemoteAddress = "10.8.0.2:9997" };
            var b = new ClockConnectionInfo(ClockConnectionInfo.ProtocolNetworkV3, "SC5301x") { ModuleSerial = "5301", RemoteAddress = "10.8.0.3:9997" };
            Assert.True(a.Equals(b));
            // A single entry shows GetHashCode agrees with Equals.
            Assert.Single(new System.Collections.Generic.HashSet<ClockConnectionInfo> { a, b });
        }

        // The clock list: a deselection that follows another before the first tick leaves no earlier timer running
        // (whose later tick threw), and saving a list with a clock that has no name writes its serial.
        [Fact]
        public void ClockListDeselectsTwiceAndSavesAClockWithoutName()
        {
            int ticks = 0;
            Ui.Run(() => new Form(), (form, forms) =>
            {
                // Setup runs on the first call only. The fifth call closes the form, leaving time
                // for any timer the deselections started to tick.
                if (ticks++ > 0)
                {
                    if (ticks == 5)
                        form.Close();
                    return;
                }
                var lv = new ListView();
                var btn = new Button();
                form.Controls.Add(lv);
                form.Controls.Add(btn);
                var helper = new DiscoveryHelper(form, lv, btn);
                var item = new ListViewItem(new string[3]);
                item.Tag = new DiscoveryHelper.ClockInfo(new ClockConnectionInfo(ClockConnectionInfo.ProtocolNetworkV3, "SC5302") { ClockSerial = "5302", RemoteAddress = "10.8.0.2:9997" });
                lv.Items.Add(item);
                // Two deselections before any tick.
                helper.lvClocks_ItemSelectionChanged(lv, new ListViewItemSelectionChangedEventArgs(item, 0, false));
                helper.lvClocks_ItemSelectionChanged(lv, new ListViewItemSelectionChangedEventArgs(item, 0, false));

                var saved = new System.IO.MemoryStream();
                Assert.True(helper.save_clock_list(saved, "Lab"));
                // With no name given, the saved name is the clock serial.
                Assert.EndsWith("10.8.0.2 protocol:3 uniqueID:53-43-35-33-30-32 name:5302", System.Text.Encoding.UTF8.GetString(saved.ToArray()).Trim());
            });
        }

        // The reply parser rejects a reply with a wrong tag or without the name field.
        [Fact]
        public void ReplyParserRejectsMalformedReplies()
        {
            var clock = new FakeClock.Clock(FakeClock.ClockSettings.Parse("address=127.0.0.9,module_serial=5201"));
            var ep = new IPEndPoint(IPAddress.Loopback, 9997);
            ClockConnectionInfo info;

            byte[] good = clock.Reply(17, new uint[] { 10, 11, 12, 13, 14, 18, 22, 24, 715 });
            var wrongEnvelope = (byte[])good.Clone();
            // The first byte is the reply's outer tag.
            wrongEnvelope[0] = 0x30;
            Assert.False(ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, wrongEnvelope, ClockConnectionInfo.ProtocolNetworkV3, out info));
            var wrongVersionTag = (byte[])good.Clone();
            // The first field's tag follows the reply's length. That length takes one byte below
            // 0x80; otherwise 0x8n plus n more bytes. With 0x81 the tag sits at index 3.
            wrongVersionTag[good[1] < 0x80 ? 2 : 2 + (good[1] & 0x7f)] = 0x04;
            Assert.False(ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, wrongVersionTag, ClockConnectionInfo.ProtocolNetworkV3, out info));
            // A refused reply leaves info null.
            Assert.Null(info);

            byte[] noName = clock.Reply(17, new uint[] { 10, 12, 13, 14 });
            // The result is not checked; only that no info comes back.
            ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, noName, ClockConnectionInfo.ProtocolNetworkV3, out info);
            Assert.Null(info);
        }
    }
}
