using System.Linq;
using System.Net;
using System.Windows.Forms;
using Comms;
using CommonForms;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    [Collection("UI")]
    public class DiscoveryTests
    {
        // A window with the clock list and Discover button, joined to DiscoveryHelper as the main window joins them.
        static Form ClockListForm(out ListView lv, out Button btn, out DiscoveryHelper helper)
        {
            var form = new Form { Text = "Clocks", Width = 800, Height = 300 };
            lv = new ListView { View = View.Details, Dock = DockStyle.Fill };
            foreach (var c in new[] { "Clock", "Address", "Model", "Status" })
                lv.Columns.Add(c);
            btn = new Button { Text = "Discover", Dock = DockStyle.Top };
            form.Controls.Add(lv);
            form.Controls.Add(btn);
            helper = new DiscoveryHelper(form, lv, btn);
            return form;
        }

        static DiscoveryHelper.ClockInfo Clock(ListView lv, int i)
        {
            return (DiscoveryHelper.ClockInfo)lv.Items[i].Tag;
        }

        // Runs only in the private network (bash tests/run.sh): discovery broadcasts on every interface.
        [Fact]
        public void DiscoverListsTheClocksDropsGoneOnesAndSaysWhenNoneAnswer()
        {
            using (var a = FakeClocks.StartInNetwork("address=10.8.0.2,module_serial=5001,clock_serial=7001,name=MC7001 lab,model=MULTISYNC 3.10r1,status=Locked"))
            using (var b = FakeClocks.StartInNetwork("address=10.8.0.3,module_serial=5002,clock_serial=7002,name=GM 7002,model=NTS03G [3.18b2,1.02],sub1=3.18b2,sub1_state=1"))
            {
                ListView lv = null;
                Button btn = null;
                DiscoveryHelper helper = null;
                int step = 0;
                bool complete = false;
                Ui.Run(() =>
                {
                    var f = ClockListForm(out lv, out btn, out helper);
                    helper.DiscoveryComplete += (s, e) => complete = true;
                    return f;
                }, (main, forms) =>
                {
                    if (step == 0)
                    {
                        btn.PerformClick();
                        step = 1;
                    }
                    else if (step == 1 && complete)
                    {
                        Assert.Equal(2, lv.Items.Count);
                        Assert.Equal(new[] { "MC7001 lab (ADMIN/ETH1)", "10.8.0.2", "MULTISYNC 3.10r1", "Locked" },
                            lv.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));
                        Assert.Equal("5001", Clock(lv, 0).info.ModuleSerial);
                        Assert.Equal("7001", Clock(lv, 0).info.ClockSerial);
                        Assert.Equal("10.8.0.3", lv.Items[1].SubItems[1].Text);
                        Assert.Equal("NTS03G [3.18b2,1.02]", lv.Items[1].SubItems[2].Text);
                        Assert.Equal("5002", Clock(lv, 1).info.ModuleSerial);
                        Assert.Equal("7002", Clock(lv, 1).info.ClockSerial);
                        Assert.Contains(System.Tuple.Create(1u, 0x03126202u), Clock(lv, 1).info.subDeviceVersions); // sub1 3.18b2
                        b.Dispose();
                        complete = false;
                        btn.PerformClick();
                        step = 2;
                    }
                    else if (step == 2 && complete)
                    {
                        Assert.Equal("10.8.0.2", Clock(lv, 0).Address);
                        Assert.Equal(1, lv.Items.Count);
                        a.Dispose();
                        btn.PerformClick();
                        step = 3;
                    }
                    else if (step == 3 && Ui.Find(forms, "No Clocks Found") != null)
                    {
                        var msg = Ui.Find(forms, "No Clocks Found");
                        Assert.Equal(0, lv.Items.Count);
                        Assert.Contains(msg.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()), c => c.Text.StartsWith("Discovery did not find any clocks"));
                        Ui.Button(msg, "Ok").PerformClick();
                        step = 4;
                    }
                    else if (step >= 4 && Ui.Find(forms, "No Clocks Found") == null && ++step == 6)
                        main.Close(); // a tick after the message's modal loop has ended
                });
            }
        }

        // Add by IP: pressing Enter on the "add..." row asks for an address (refusing malformed ones) and adds the
        // clock that answers at it; an address where nothing answers gives no clock.
        [Fact]
        public void AddByIpAddsTheClockThatAnswersOnLoopback()
        {
            using (FakeClocks.Start("address=127.0.0.2,module_serial=5101,clock_serial=7101,model=MULTISYNC 3.10r1"))
            {
                ListView lv = null;
                Button btn = null;
                DiscoveryHelper helper = null;
                int step = 0;
                bool returned = false;
                Ui.Run(() =>
                {
                    var f = ClockListForm(out lv, out btn, out helper);
                    var h = helper;
                    h.AddSelected += (s, e) =>
                    {
                        // as UniversalUpgrader.AddClock_Click
                        var frm = new frmIPEntry("IP address entry", "Enter New IP Address", null);
                        if (frm.ShowDialog() == DialogResult.OK && frm.Address != null)
                            h.ManualAdd(frm.Address.ToString());
                    };
                    h.clear_list();
                    return f;
                }, (main, forms) =>
                {
                    if (step == 0)
                    {
                        lv.Items[0].Selected = true;
                        main.BeginInvoke(new MethodInvoker(() =>
                        {
                            helper.lvCLocks_KeyPress(lv, new KeyPressEventArgs('\r'));
                            returned = true; // the dialogs' modal loops have ended
                        }));
                        step = 1;
                    }
                    else if (step == 1 && Ui.Find(forms, "IP address entry") != null)
                    {
                        var entry = Ui.Find(forms, "IP address entry");
                        var text = entry.Controls.OfType<TextBox>().Single();
                        foreach (var bad in new[] { "", "127.0.0", "127.0.0.256", "clock" })
                        {
                            text.Text = bad;
                            Ui.Button(entry, "OK").PerformClick();
                            Assert.Equal(DialogResult.None, entry.DialogResult);
                        }
                        text.Text = "127.0.0.2";
                        Ui.Button(entry, "OK").PerformClick();
                        step = 2;
                    }
                    else if (step == 2 && returned)
                    {
                        var clock = lv.Items.Cast<ListViewItem>().Select(i => i.Tag as DiscoveryHelper.ClockInfo).Single(c => c != null);
                        Assert.Equal("127.0.0.2", clock.Address);
                        Assert.Equal("5101", clock.info.ModuleSerial);
                        Assert.True(clock.Manual);
                        main.Close();
                    }
                });
            }
            using (var disco = new ClockDiscovery())
                Assert.Null(disco.QueryClock(380, "127.0.0.3", 1000).Result);
        }

        // The reply parser takes a well-formed reply and rejects one with a wrong tag or without the name field.
        [Fact]
        public void ReplyParserRejectsMalformedReplies()
        {
            var clock = new FakeClock.Clock(FakeClock.ClockSettings.Parse("address=127.0.0.9,module_serial=5201,clock_serial=7201,status=Locked,insecure=1"));
            var ep = new IPEndPoint(IPAddress.Loopback, 9997);
            ClockConnectionInfo info;

            byte[] good = clock.Reply(17, new uint[] { 10, 11, 12, 13, 14, 18, 22, 24, 715 });
            Assert.True(ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, good, ClockConnectionInfo.ProtocolNetworkV3, out info));
            Assert.Equal(new[] { "5201", "7201", "Clock 7201", "MULTISYNC 3.10r1", "Locked" }, new[] { info.ModuleSerial, info.ClockSerial, info.Name, info.Model, info.Status });
            Assert.True(info.Insecure);
            Assert.False(info.RequireDetail);

            var wrongEnvelope = (byte[])good.Clone();
            wrongEnvelope[0] = 0x30;
            Assert.False(ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, wrongEnvelope, ClockConnectionInfo.ProtocolNetworkV3, out info));
            var wrongVersionTag = (byte[])good.Clone();
            wrongVersionTag[good[1] < 0x80 ? 2 : 2 + (good[1] & 0x7f)] = 0x04;
            Assert.False(ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, wrongVersionTag, ClockConnectionInfo.ProtocolNetworkV3, out info));
            Assert.Null(info);

            byte[] noName = clock.Reply(17, new uint[] { 10, 12, 13, 14 });
            ClockDiscovery.ProcessTNCDiscoMessage(null, null, ep, noName, ClockConnectionInfo.ProtocolNetworkV3, out info);
            Assert.Null(info);
        }
    }
}
