using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Archive;
using CommonForms;
using Comms;
using DRALAZO;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    [Collection("UI")]
    public class UpgradeTests
    {
        static TekArchive Archive(params object[] sections)
        {
            var archive = new TekArchive();
            for (int i = 0; i < sections.Length; i += 2)
                archive.sections.Add(new TekArchive.Section { type = (int)sections[i], version = (string)sections[i + 1],
                    data = Encoding.ASCII.GetBytes("MULTISYNC " + sections[i + 1] + "\n") });
            return archive;
        }

        static ClockConnectionInfo V3Clock(string model)
        {
            var info = new ClockConnectionInfo(ClockConnectionInfo.ProtocolNetworkV3, "SC1000");
            info.Model = model;
            info.Name = "Clock A";
            info.ModuleSerial = "1000";
            return info;
        }

        [Theory]
        [InlineData("MULTISYNC 3.10r1", false, true)]   // newer firmware in the archive
        [InlineData("MULTISYNC 3.12r1", false, false)]  // the same version: nothing to do
        [InlineData("MULTISYNC 3.12r1", true, true)]    // Ctrl+Upgrade forces it
        [InlineData("MULTISYNC 3.14r1", false, false)]  // the clock is newer
        public void DevelopPlansTheClockImageAndAReboot(string model, bool force, bool planned)
        {
            var archive = Archive(3, "2.40r1", 11, "3.12r1");
            var plan = new UpgradePlan(null);
            Assert.Equal(planned, plan.develop(V3Clock(model), archive, force));
            Assert.Equal("MULTISYNC (Clock A/1000)", plan.targetDescription);
            if (!planned)
            {
                Assert.Empty(plan);
                return;
            }
            Assert.Equal(new[] { UpgradeStep.Action.SEND_FILE, UpgradeStep.Action.REBOOT }, plan.Select(s => s.action).ToArray());
            Assert.Equal("spi_scratch", plan[0].filename);
            Assert.Same(archive.Get(11).data, plan[0].payload);
            Assert.Equal(archive.Get(11).data.Length, plan.totalDataSize);
            Assert.Equal("Clock v3.12r1", plan.newVersions);
        }

        [Fact]
        public void DevelopFindsNoRelevantFirmware()
        {
            // only a legacy network module and a loader for older clocks: nothing for a V3 MULTISYNC, even forced
            var archive = Archive(3, "2.40r1", 5, "1.10r1");
            var plan = new UpgradePlan(null);
            Assert.False(plan.develop(V3Clock("MULTISYNC 3.10r1"), archive, false));
            Assert.False(plan.develop(V3Clock("MULTISYNC 3.10r1"), archive, true));
            Assert.Equal(0, plan.totalDataSize);

            // a disabled section is not offered
            archive = Archive(11, "3.12r1");
            archive.sections[0].enabled = false;
            Assert.False(plan.develop(V3Clock("MULTISYNC 3.10r1"), archive, false));
        }

        [Fact]
        public void PasswordPolicyRefusesShortLongFewKindsAndTheUserName()
        {
            var set = new DralazoSet();
            set.Set("system.security_policy.password.min_length", 8u);
            set.Set("system.security_policy.password.max_length", 12u);
            set.Set("system.security_policy.password.n_of_four", 3u);
            set.Set("system.security_policy.password.cant_contain_username", true);
            set.Set("user.own.name", "admin");
            Assert.Contains("at least 8", frmPasswordChange.PolicyError(set, "Ab1#"));
            Assert.Contains("at most 12", frmPasswordChange.PolicyError(set, "Abcdefgh1234#"));
            Assert.Contains("3 of", frmPasswordChange.PolicyError(set, "abcdefgh12"));
            Assert.Contains("user name", frmPasswordChange.PolicyError(set, "xAdmin12#"));
            Assert.Null(frmPasswordChange.PolicyError(set, "Clock2024#"));
            Assert.Null(frmPasswordChange.PolicyError(set, "clock2024#"));

            // a policy the clock did not give limits nothing; "false" lets the user name in
            set = new DralazoSet();
            set.Set("system.security_policy.password.cant_contain_username", false);
            set.Set("user.own.name", "admin");
            Assert.Null(frmPasswordChange.PolicyError(set, "admin"));
        }

        static string[] Texts(Control form)
        {
            return form.Controls.OfType<Control>().Select(c => c.Text).Concat(form.Controls.OfType<ListBox>()
                .SelectMany(l => l.Items.Cast<object>().Select(i => i.ToString()))).ToArray();
        }

        static void WaitFor(Func<bool> condition, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ExecuteStopsWhenTheClockRefusesTheFile()
        {
            // a clock on loopback, reached but not logged in to: it refuses the file put; V3 retries after 10 s
            var clock = new FakeClock.Clock(FakeClock.ClockSettings.Parse("address=127.0.2.2,module_serial=6201"));
            clock.Start();
            try
            {
                ClockConnectionInfo info;
                Assert.True(ClockDiscovery.ProcessTNCDiscoMessage(null, null, new IPEndPoint(IPAddress.Parse("127.0.2.2"), 9997),
                    clock.Reply(17, new uint[] { 10, 11, 12, 13, 14, 18, 22, 24, 715 }), ClockConnectionInfo.ProtocolNetworkV3, out info));
                info.RemoteAddress = "127.0.2.2";
                var plan = new UpgradePlan(null);
                Assert.True(plan.develop(info, Archive(11, "3.12r1"), false));
                var conn = ClockDiscovery.GetClockConnection(info);
                Assert.Equal(Result.SUCCESS, conn.RefreshMetadata().Result);

                using (var status = new frmUpgradeStatus(1))
                using (var cancel = new CancellationTokenSource())
                {
                    status.setup(plan.targetDescription);
                    var run = Task.Run(() => plan.execute(conn, "admin", status, cancel.Token));
                    WaitFor(() => Texts(status).Contains("Try again in 10 seconds."), 10000);
                    cancel.Cancel();
                    Assert.True(run.Wait(10000));
                    Assert.False(run.Result);
                    Assert.Contains("MULTISYNC (Clock 6201/6201): failed (Upgrade cancelled.)", Texts(status));
                }
                Assert.Null(clock.StoredFile("spi_scratch"));
                Assert.Equal(clock.EngineBoots, clock.SessionBoots);
            }
            finally
            {
                clock.Stop();
            }
        }

        [Fact]
        public void ExecuteFailsWhenNoClockAnswersAfterTheReboot()
        {
            // The reboot step finds the clock again by broadcast discovery (25 tries of 5 s), so this runs only in
            // the private network (bash tests/run.sh, or NS=name stubs/netns.sh ...); elsewhere it does nothing.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UUT_CLOCK_NS")))
                return;
            // the clock stays silent after its restart
            using (FakeClocks.StartInNetwork("address=10.8.0.4,module_serial=6202,reboot_ms=600000"))
            {
                var info = new ClockConnectionInfo(ClockConnectionInfo.ProtocolNetworkV3, "SC6202") { RemoteAddress = "10.8.0.4" };
                info.update_login_info(new ClockDiscovery().Ping(info, 5000).Result);
                var plan = new UpgradePlan(null);
                Assert.True(plan.develop(info, Archive(11, "3.12r1"), false));
                var conn = ClockDiscovery.GetClockConnection(info);
                Assert.Equal(Result.SUCCESS, conn.RefreshMetadata().Result);
                Assert.Equal(Result.SUCCESS, conn.Login("admin", "Password", "Password").Result);
                using (var status = new frmUpgradeStatus(1))
                {
                    status.setup(plan.targetDescription);
                    Assert.False(plan.execute(conn, "admin", status, CancellationToken.None));
                    Assert.Contains("Unable to reconnect to clock.", Texts(status));
                    Assert.Contains("MULTISYNC (Clock 6202/6202): Upgrade clock done", Texts(status));
                }
            }
        }

        static T Named<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        // Job 1 from the main window, in the private network: load an archive, discover, check the clock, press
        // Upgrade, log in, watch the status window to its summary, press OK, and see the new version discovered.
        [Fact]
        public void UpgradeOneClockFromTheMainWindow()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UUT_CLOCK_NS")))
                return; // discovery broadcasts: only in the private network
            var image = Encoding.ASCII.GetBytes("MULTISYNC 3.12r1\n").Concat(new byte[64 * 1024]).ToArray();
            string tek = System.IO.Path.GetTempFileName() + ".tek";
            System.IO.File.WriteAllBytes(tek, ArchiveTests.Make(11, "3.12r1", image));
            string summary = null;
            try
            {
                using (FakeClocks.StartInNetwork("address=10.8.0.5,module_serial=6203,name=Lab 6203,model=MULTISYNC 3.10r1,reboot_ms=2000"))
                {
                    int step = 0;
                    Ui.Run(() => new UniversalUpgrader(), (main, forms) =>
                    {
                        var eula = Ui.Find(forms, "Confirm Eula");
                        if (eula != null)
                        {
                            Ui.Button(eula, "Accept").PerformClick();
                            return;
                        }
                        var open = forms().FirstOrDefault(f => f.Visible && f != main && f.Text == "Open");
                        if (open != null)
                        {
                            open.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && (c.Text == "" || c.Text == tek)).Text = tek;
                            open.BeginInvoke((MethodInvoker)(() => Ui.Button(open, "Open").PerformClick()));
                            return;
                        }
                        var lv = Named<ListView>(main, "lvClocks");
                        var clock = lv.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag is DiscoveryHelper.ClockInfo &&
                            ((DiscoveryHelper.ClockInfo)i.Tag).info.ModuleSerial == "6203");
                        var login = Ui.Find(forms, "Login");
                        var status = Ui.Find(forms, "Upgrade status");
                        if (step == 0 && Named<ListBox>(main, "lbFirmware").Items.Contains("TNC100 3.12r1") && Named<Button>(main, "btnDiscover").Enabled)
                        {
                            Named<Button>(main, "btnDiscover").PerformClick();
                            step = 1;
                        }
                        else if (step == 1 && clock != null && Named<Button>(main, "btnUpgrade").Enabled)
                        {
                            Assert.Equal("MULTISYNC 3.10r1", clock.SubItems[2].Text);
                            clock.Checked = true;
                            Named<Button>(main, "btnUpgrade").PerformClick();
                            step = 2;
                        }
                        else if (step == 2 && login != null && Named<Panel>(login, "panelCredentials").Visible)
                        {
                            Named<TextBox>(login, "tbUser").Text = "admin";
                            Named<TextBox>(login, "tbAuth").Text = "Password";
                            Named<TextBox>(login, "tbPriv").Text = "Password";
                            Named<Button>(login, "btnOk").PerformClick();
                            step = 3;
                        }
                        else if (step == 3 && status != null && Ui.Button(status, "OK") != null)
                        {
                            summary = string.Join("|", Texts(status));
                            Ui.Button(status, "OK").PerformClick();
                            step = 4;
                        }
                        else if (step == 4 && status == null && clock != null && clock.SubItems[2].Text == "MULTISYNC 3.12r1")
                            main.Close();
                    }, 180000);
                }
            }
            finally
            {
                System.IO.File.Delete(tek);
            }
            Assert.Contains("1 units upgraded successfully", summary);
            Assert.Contains("Lab 6203", summary);
        }
    }
}
