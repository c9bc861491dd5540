using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Comms;
using Snmp;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    // Legacy clocks (protocols 4 and 8), recovery clocks (32, 64) and the listen dialog, against the stand-in clock.
    // Loopback addresses 127.0.3.x for directed messages; discovery and listening only in the private network.
    [Collection("UI")]
    public class LegacyTests
    {
        static readonly byte[] Loader = Image("LOADER 1.10r1", 3000);
        static readonly byte[] Rcm = Image("RCM 2.40r1", 20000);

        static byte[] Image(string firstLine, int size)
        {
            var data = new byte[size];
            for (int i = 0; i < size; i++)
                data[i] = (byte)(i * 7 + 3);
            var head = Encoding.ASCII.GetBytes(firstLine + "\n");
            Array.Copy(head, data, head.Length);
            return data;
        }

        static ClockConnectionInfo Query(string address)
        {
            var info = new ClockDiscovery().QueryClock(0x1ff, address, 5000).Result;
            Assert.NotNull(info);
            return info;
        }

        static byte[] Ask(string address, byte cmd)
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                u.Client.ReceiveTimeout = 3000;
                var req = ClockDiscovery.BuildLegacyDiscovery(null, cmd, false);
                u.Send(req, req.Length, address, 9997);
                var ep = new IPEndPoint(IPAddress.Any, 0);
                return u.Receive(ref ep);
            }
        }

        // Worked out by hand from the formula: with key 120 the masks (2 * (120 + i) + 1) & 0xFF are 241, 243, 245, 247,
        // 249, 251, 253, (byte 7: the key), 1, 3.
        [Fact]
        public void ScrambleXorsEveryByteButByte7WithTheKeysMasks()
        {
            var scrambled = new byte[] { 241, 242, 247, 244, 253, 254, 251, 120, 9, 10 };
            Assert.Equal(scrambled, new Scrambler().Scramble(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, 120));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 120, 8, 9 }, new Scrambler().DeScramble(scrambled, 120));
        }

        [Fact]
        public void LegacyParserTakesAWholeReplyAndRefusesAShortOne()
        {
            using (FakeClocks.Start("persona=legacy,address=127.0.3.2,name=IGNORED", "persona=scrambled,address=127.0.3.3,name=SCRAM"))
            {
                var ep = new IPEndPoint(IPAddress.Loopback, 9997);
                var reply = Ask("127.0.3.2", 1);
                var info = ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, reply, ep);
                Assert.NotNull(info);
                Assert.Equal(ClockConnectionInfo.DeviceProtocol.Legacy, info.Protocol);
                Assert.Equal("TCG01E [E000, 2.10r3]", info.Model);
                Assert.Null(ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, reply.Take(reply.Length - 1).ToArray(), ep));
                Assert.Null(ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, reply.Take(24).ToArray(), ep));
                Assert.Null(ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, reply.Take(7).ToArray(), ep));

                // the scrambled reply is one byte longer (the key); without it the full layout is refused too
                using (var u = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    u.Client.ReceiveTimeout = 3000;
                    var req = ClockDiscovery.BuildLegacyDiscovery(null, 1, true);
                    u.Send(req, req.Length, "127.0.3.3", 9997);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var scrambled = u.Receive(ref from);
                    info = ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, scrambled, ep);
                    Assert.Equal(ClockConnectionInfo.DeviceProtocol.Encrypted, info.Protocol);
                    Assert.Equal("SCRAM", info.Name);
                    Assert.Null(ClockDiscovery.ProcessLegacyDiscoMessage(false, null, null, scrambled.Take(reply.Length).ToArray(), ep));
                }
            }
        }

        [Fact]
        public void CombineTcgFirmwareTakesEitherPartAlone()
        {
            var loader = new byte[] { 1, 2, 3 };
            var clock = new byte[] { 9, 8, 7, 6, 5 };
            Assert.Equal(new byte[] { 0, 0, 0, 3, 1, 2, 3, 0, 0, 0, 0 }, ClockConnectionRCM.combine_tcg_firmware(loader, null));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 5, 9, 8, 7, 6, 5 }, ClockConnectionRCM.combine_tcg_firmware(null, clock));
            Assert.Equal(8 + 3 + 5, ClockConnectionRCM.combine_tcg_firmware(loader, clock).Length);
        }

        // Job 1: Discover lists a legacy and a scrambled legacy clock as their config blocks give them.
        [Fact]
        public void DiscoverListsLegacyAndScrambledClocks()
        {
            using (FakeClocks.StartInNetwork("persona=legacy,address=10.8.0.2,module_serial=1001,clock_serial=A1001",
                "persona=scrambled,address=10.8.0.3,module_serial=1002,clock_serial=A1002,name=ROOF,version=2.20r1,unit_kind=16"))
            {
                var found = new ClockDiscovery().FindClocks(ClockConnectionInfo.ProtocolNetworkV1 | ClockConnectionInfo.ProtocolNetworkV2, 1000, 2, null).Result;
                var legacy = found.Single(x => x.ModuleSerial == "01001");
                var scrambled = found.Single(x => x.ModuleSerial == "01002");
                Assert.Equal(ClockConnectionInfo.DeviceProtocol.Legacy, legacy.Protocol);
                Assert.Equal("TCG01E [E000, 2.10r3]", legacy.Model);
                Assert.StartsWith("10.8.0.2:", legacy.RemoteAddress);
                Assert.Equal("A1001", legacy.ClockSerial);
                Assert.Equal("synced", legacy.Status);
                Assert.Equal(ClockConnectionInfo.DeviceProtocol.Encrypted, scrambled.Protocol);
                Assert.Equal("TCG02G [E000, 2.20r1]", scrambled.Model);
                Assert.Contains("ROOF", scrambled.Name);
                Assert.StartsWith("10.8.0.3:", scrambled.RemoteAddress);
            }
        }

        // A TCG clock in recovery has no clock serial; its repeated answers merge into one entry.
        [Fact]
        public void DiscoverMergesTheRepeatedAnswersOfARecoveryClock()
        {
            using (FakeClocks.StartInNetwork("persona=tftp,address=10.8.0.6,module_serial=999"))
            {
                var found = new ClockDiscovery().FindClocks(ClockConnectionInfo.ProtocolBootLoader2, 500, 3, null).Result;
                var info = found.Single();
                Assert.Null(info.ClockSerial);
                Assert.Equal("999", info.ModuleSerial);
                Assert.StartsWith("10.8.0.6:", info.RemoteAddress);
            }
        }

        // The DHCP check reads ipv4.dhcp.enable from the config block (here of a scrambled clock).
        [Fact]
        public void GetReportsDhcpFromTheConfigBlock()
        {
            using (FakeClocks.Start("persona=scrambled,address=127.0.3.6,dhcp=1"))
            {
                var connection = ClockDiscovery.GetClockConnection(Query("127.0.3.6"));
                var values = new SnmpSet();
                values.Set("ipv4.dhcp.enable", null);
                Assert.Equal(Result.SUCCESS, connection.Get(values).Result);
                Assert.True(values["ipv4.dhcp.enable"].Bool);
            }
        }

        // A config block as the stand-in clock makes it (at the 412 bytes of later firmware if not legacy).
        static byte[] Block(bool legacy)
        {
            RCMTranslator.ConfigAccessor.init_fields();
            var b = new byte[legacy ? RCMTranslator.ConfigAccessor.minLengthLegacy : 412];
            var acc = new RCMTranslator.ConfigAccessor(b, legacy);
            acc.defaults();
            acc.set("alt.eth.mac_tail", "00:03:e9");
            return b;
        }

        // Settings go to their own bits: the DTE serial option to function2 bit 0x04 (also on a legacy clock, whose
        // block has no function3/4) and the clock diagnostics to function4 bit 7.
        [Fact]
        public void ConfigToBinaryWritesEachSettingToItsOwnBits()
        {
            var config = new SnmpSet();
            config.Set("host.options.dte_serial", true);
            var legacy = new RCMTranslator(true);
            var written = new RCMTranslator.ConfigAccessor(legacy.config_to_binary(Block(true), config), true);
            Assert.Equal(0x04, Convert.ToByte(written.get("alt.function2")));
            Assert.Equal(0, Convert.ToByte(written.get("alt.function1")));
            Assert.True(legacy.binary_to_config(written.data)["host.options.dte_serial"].Bool);

            config = new SnmpSet();
            config.Set("test.clock.diagnostics", true);
            written = new RCMTranslator.ConfigAccessor(new RCMTranslator(false).config_to_binary(Block(false), config), false);
            Assert.Equal(0x80, Convert.ToByte(written.get("alt.function4")));
            Assert.Equal(0, Convert.ToUInt16(written.get("alt.switch1")) & 0x80);
        }

        // T1/E1 frequency texts use a dot whatever the system's decimal separator.
        [Fact]
        public void T1E1FrequencyTextIsReadWithADot()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                var regs = new T1E1Regs();
                regs.from_simple(new Dictionary<string, string> { { "t1e1.mode", "E1" }, { "t1e1.p13.frequency", "2.048 MHz" } });
                Assert.Equal(1, regs.to_snmp()["telecoms.frequency.1"].Int32); // F2_048
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        // The transfer reports progress to the end and stops when the progress callback says so (the clock keeps nothing).
        [Fact]
        public void PutFileReportsProgressAndStopsWhenCancelled()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uut-legacy-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (FakeClocks.Start("persona=legacy,address=127.0.3.7,files=" + dir))
                {
                    var connection = ClockDiscovery.GetClockConnection(Query("127.0.3.7"));
                    int last = 0, calls = 0;
                    Assert.Equal(Result.SUCCESS, connection.PutFile("tcg", Rcm, (m, done, total) =>
                    {
                        Assert.True(done > last && total == Rcm.Length);
                        last = done;
                        calls++;
                        return true;
                    }).Result);
                    Assert.Equal(Rcm.Length, last);
                    Assert.Equal((Rcm.Length + 511) / 512, calls);

                    Assert.Equal(Result.CANCELLED, connection.PutFile("loader", Loader, (m, done, total) => false).Result);
                    Thread.Sleep(200);
                    Assert.Equal(new[] { "127.0.3.7-tcg" }, Directory.GetFiles(dir).Select(Path.GetFileName));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Jobs 2 and 3 from the main window, in the private network: Upgrade with no clock checked opens the listen
        // dialog (Cancel upgrades nothing), which hands on a clock in its loader or in TFTP recovery and upgrades it;
        // a discovered legacy clock logs in with no input, takes the loader and the network module, and is then
        // discovered with its new version.
        [Fact]
        public void ListenAndALegacyClockFromTheMainWindow()
        {
            IDisposable listened = null;
            var summaries = new List<string>();
            using (FakeClocks.StartInNetwork("persona=legacy,address=10.8.0.2,module_serial=5005"))
            try
            {
                int step = 0;
                Ui.MainWindow(ArchiveTests.Make(11, "3.12r1", new byte[10], 5, "1.10r1", Loader, 3, "2.40r1", Rcm), (main, forms) =>
                {
                    var upgrade = Ui.Named<Button>(main, "btnUpgrade");
                    var listener = Ui.Find(forms, "Listening for clocks");
                    var status = Ui.Find(forms, "Upgrade status");
                    var legacy = Ui.Named<ListView>(main, "lvClocks").Items.Cast<ListViewItem>().FirstOrDefault(i => i.SubItems[1].Text == "10.8.0.2");
                    if (status != null && Ui.Button(status, "OK") != null)
                    {
                        summaries.Add(string.Join("|", Ui.Texts(status)));
                        Ui.Button(status, "OK").PerformClick();
                        return;
                    }
                    if (step == 1 && listener != null)
                        Ui.Button(listener, "Cancel").PerformClick();
                    else if (status != null || listener != null || !upgrade.Enabled || summaries.Count < step - 2)
                        return;
                    else if (step == 0 && Ui.Named<ListBox>(main, "lbFirmware").Items.Contains("Net 2.40r1"))
                        main.BeginInvoke((MethodInvoker)upgrade.PerformClick);
                    else if (step == 2 || step == 3)
                    {
                        // nothing was upgraded after the Cancel; the loader clock announces itself, the TFTP one answers
                        if (listened != null)
                            listened.Dispose();
                        listened = FakeClocks.StartInNetwork(step == 2 ? "persona=loader,address=10.8.0.5,module_serial=888,announce=10.8.0.1"
                            : "persona=tftp,address=10.8.0.4,module_serial=777");
                        main.BeginInvoke((MethodInvoker)upgrade.PerformClick);
                    }
                    else if (step == 4 && legacy != null)
                    {
                        listened.Dispose();
                        Assert.Equal("TCG01E [E000, 2.10r3]", legacy.SubItems[2].Text);
                        legacy.Checked = true;
                        upgrade.PerformClick();
                    }
                    else if (step == 5 && legacy.SubItems[2].Text == "TCG01E [E000, 2.40r1]")
                        main.Close();
                    else
                        return;
                    step++;
                }, 120000);
            }
            finally
            {
                if (listened != null)
                    listened.Dispose();
            }
            Assert.Equal(3, summaries.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Contains(new[] { "/888)", "/777)", "/05005)" }[i] + ": upgraded|1 units upgraded successfully", summaries[i]);
                Assert.Contains(": Upgrade network module done", summaries[i]);
                Assert.Equal(i != 1, summaries[i].Contains(": Upgrade network loader done"));
            }
        }
    }
}
