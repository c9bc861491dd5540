using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Archive;
using Comms;
using DRALAZO;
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

        static TekArchive Archive()
        {
            var archive = new TekArchive();
            Assert.True(archive.Open(new MemoryStream(ArchiveTests.Make(11, "3.12r1", new byte[10], 5, "1.10r1", Loader, 3, "2.40r1", Rcm))));
            return archive;
        }

        static string FilesDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "uut-legacy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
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

        // Logs in as the upgrade does: frmLogin with the connection, no input (the clock is insecure).
        static DialogResult LoginDialog(ClockConnection connection)
        {
            CommonForms.frmLogin login = null;
            Ui.Run(() => login = new CommonForms.frmLogin(connection), (form, forms) => { });
            return login.DialogResult;
        }

        [Fact]
        public void ScrambleThenDeScrambleGivesTheInputBack()
        {
            var s = new Scrambler();
            var input = new byte[] { 0, 1, 2, 0x4c, 0x47, 0x12, 0x34, 0, 9, 200, 255, 0 };
            var copy = (byte[])input.Clone();
            var scrambled = s.Scramble(input, 77);
            Assert.Equal(input.Length, scrambled.Length);
            Assert.Equal(77, scrambled[7]);
            Assert.NotEqual(input.Take(7), scrambled.Take(7));
            var back = s.DeScramble(scrambled, scrambled[7]);
            Assert.NotSame(scrambled, back);
            Assert.Equal(input.Where((b, i) => i != 7), back.Where((b, i) => i != 7));
            Assert.Equal(copy, input);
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

        // Job 1, Add by IP: a directed query finds the legacy clock on loopback, with its status.
        [Fact]
        public void AddByIpFindsALegacyClockOnLoopback()
        {
            using (FakeClocks.Start("persona=legacy,address=127.0.3.4,module_serial=4004"))
            {
                var info = Query("127.0.3.4");
                Assert.Equal(ClockConnectionInfo.DeviceProtocol.Legacy, info.Protocol);
                Assert.Equal("04004", info.ModuleSerial);
                Assert.Equal("TCG01E [E000, 2.10r3]", info.Model);
                Assert.Equal("synced", info.Status);
                Assert.True(info.Insecure);
            }
        }

        // Job 2: the upgrade of a legacy clock as the Upgrade button runs it: plan, connection, login with no input,
        // DHCP check, "loader" and "rcm" with progress; the stand-in holds the files and reports the new version.
        [Fact]
        public void UpgradeSendsLoaderAndRcmToALegacyClock()
        {
            string dir = FilesDir();
            try
            {
                using (FakeClocks.Start("persona=legacy,address=127.0.3.5,module_serial=5005,files=" + dir))
                {
                    var info = Query("127.0.3.5");
                    var plan = new UpgradePlan(null);
                    Assert.True(plan.develop(info, Archive(), false));
                    Assert.Equal(new[] { "loader", "rcm" }, plan.Select(x => x.filename));

                    var connection = ClockDiscovery.GetClockConnection(info);
                    Assert.IsType<ClockConnectionRCM>(connection);
                    Assert.Equal(Result.SUCCESS, connection.RefreshMetadata().Result);
                    Assert.Equal(DialogResult.OK, LoginDialog(connection));

                    var dhcp = new DralazoSet();
                    dhcp.Set("ipv4.dhcp.enable", null);
                    Assert.Equal(Result.SUCCESS, connection.Get(dhcp).Result);
                    Assert.False(dhcp["ipv4.dhcp.enable"].Bool);

                    var status = new frmUpgradeStatus(1);
                    Assert.True(plan.execute(connection, null, status, CancellationToken.None));
                    connection.Close().Wait();

                    Assert.Equal(Loader, File.ReadAllBytes(Path.Combine(dir, "127.0.3.5-loader")));
                    Assert.Equal(Rcm, File.ReadAllBytes(Path.Combine(dir, "127.0.3.5-rcm")));
                    Assert.Equal("TCG01E [E000, 2.40r1]", Query("127.0.3.5").Model);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // The DHCP check reads ipv4.dhcp.enable from the config block (here of a scrambled clock).
        [Fact]
        public void GetReportsDhcpFromTheConfigBlock()
        {
            using (FakeClocks.Start("persona=scrambled,address=127.0.3.6,dhcp=1"))
            {
                var connection = ClockDiscovery.GetClockConnection(Query("127.0.3.6"));
                var values = new DralazoSet();
                values.Set("ipv4.dhcp.enable", null);
                values.Set("system.status", null);
                Assert.Equal(Result.SUCCESS, connection.Get(values).Result);
                Assert.True(values["ipv4.dhcp.enable"].Bool);
                Assert.Equal("synced", values["system.status"].String);
            }
        }

        // The transfer reports progress to the end, stops when the progress callback says so (the clock keeps
        // nothing) and takes only the names the upgrade sends.
        [Fact]
        public void PutFileReportsProgressAndStopsWhenCancelled()
        {
            string dir = FilesDir();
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
                    Assert.Equal(Result.BAD_OBJECT, connection.PutFile("eeprom", Loader, null).Result);
                    Thread.Sleep(200);
                    Assert.Equal(new[] { "127.0.3.7-tcg" }, Directory.GetFiles(dir).Select(Path.GetFileName));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Shows the listen dialog modally over a form, as the Upgrade button does; act sees the open windows.
        static UpgradeListener Listen(Action<Func<Form[]>> act)
        {
            UpgradeListener dialog = null;
            bool started = false;
            Ui.Run(() => new Form(), (main, forms) =>
            {
                if (!started)
                {
                    started = true;
                    main.BeginInvoke((MethodInvoker)(() =>
                    {
                        dialog = new UpgradeListener(Archive());
                        dialog.ShowDialog(main);
                        main.Close();
                    }));
                    return;
                }
                act(forms);
            }, 40000);
            return dialog;
        }

        // Job 3: with no clock chosen, the listen dialog hands on a clock in TFTP recovery, whose upgrade then runs.
        [Fact]
        public void ListenHandsOnARecoveryClockAndItsUpgradeRuns()
        {
            string dir = FilesDir();
            try
            {
                using (FakeClocks.StartInNetwork("persona=tftp,address=10.8.0.4,module_serial=777,files=" + dir))
                {
                    var dialog = Listen(forms => { });
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                    var info = dialog.info;
                    Assert.Equal(ClockConnectionInfo.DeviceProtocol.TFTP, info.Protocol);
                    Assert.Equal("TCG-Recovery [1,1]", info.Model);
                    Assert.Equal("777", info.ModuleSerial);

                    var plan = new UpgradePlan(null);
                    Assert.True(plan.develop(info, Archive(), false));
                    Assert.Equal(new[] { "rcm" }, plan.Select(x => x.filename));
                    var connection = ClockDiscovery.GetClockConnection(info);
                    Assert.Equal(DialogResult.OK, LoginDialog(connection));
                    Assert.NotEqual(Result.SUCCESS, connection.Get(new DralazoSet("ipv4.dhcp.enable")).Result);
                    Assert.True(plan.execute(connection, null, new frmUpgradeStatus(1), CancellationToken.None));
                    Assert.Equal(Rcm, File.ReadAllBytes(Path.Combine(dir, "10.8.0.4-rcm")));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        // Job 3: a clock in its loader announces itself on UDP 9999 and is handed on too; its plan sends both files.
        [Fact]
        public void ListenHandsOnALoaderClock()
        {
            using (FakeClocks.StartInNetwork("persona=loader,address=10.8.0.5,module_serial=888,announce=10.8.0.1"))
            {
                var info = Listen(forms => { }).info;
                Assert.Equal(ClockConnectionInfo.ProtocolBootLoader, info.Protocol);
                Assert.Equal("888", info.ModuleSerial);
                var plan = new UpgradePlan(null);
                Assert.True(plan.develop(info, Archive(), false));
                Assert.Equal(new[] { "loader", "rcm" }, plan.Select(x => x.filename));
                Assert.Equal(Result.SUCCESS, ClockDiscovery.GetClockConnection(info).Login(null, null, null).Result);
            }
        }

        // Job 3: Cancel in the listen dialog returns Cancel and hands on no clock (so nothing is upgraded).
        [Fact]
        public void CancelInTheListenDialogHandsOnNothing()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UUT_CLOCK_NS")))
                throw new InvalidOperationException("the listen dialog broadcasts: run inside the private network (stubs/netns.sh)");
            var dialog = Listen(forms =>
            {
                var listener = Ui.Find(forms, "Listening for clocks");
                if (listener != null)
                    Ui.Button(listener, "Cancel").PerformClick();
            });
            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            Assert.Null(dialog.info);
        }
    }
}
