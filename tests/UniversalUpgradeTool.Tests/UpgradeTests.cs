/*
 * Checks UpgradePlan.develop against small in-memory archives, the password policy check of
 * frmPasswordChange, and UpgradePlan.execute against fake clocks, ending with a whole upgrade
 * driven through the main window. Archive builds TekArchive sections from (type, version) pairs,
 * and V3Clock gives a fixed network V3 target. The execute tests read progress from
 * frmUpgradeStatus through Ui.Texts, and the last test walks the program's windows with a step
 * counter advanced inside Ui.MainWindow's tick callback. Sharing the "UI" collection with
 * StartTests keeps xUnit from running these tests in parallel with those.
 */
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
using Snmp;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    [Collection("UI")]
    public class UpgradeTests
    {
        /// <summary>
        /// Arguments alternate an int type and a string version. For example, Archive(3, "2.40r1",
        /// 11, "3.12r1") makes two sections, the second holding the 17 bytes "MULTISYNC 3.12r1\n".
        /// An odd count or wrong types throw.
        /// </summary>
        static TekArchive Archive(params object[] sections)
        {
            var archive = new TekArchive();
            for (int i = 0; i < sections.Length; i += 2)
                archive.sections.Add(new TekArchive.Section { type = (int)sections[i], version = (string)sections[i + 1],
                    data = Encoding.ASCII.GetBytes("MULTISYNC " + sections[i + 1] + "\n") });
            return archive;
        }

        /// <summary>
        /// The fixed name and serial give the target description "MULTISYNC (Clock A/1000)" that
        /// the theory checks.
        /// </summary>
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
            // Of the two sections, the plan is expected to take the data of the type 11 one, which
            // carries 3.12r1.
            var archive = Archive(3, "2.40r1", 11, "3.12r1");
            var plan = new UpgradePlan(null);
            // develop's result says whether a plan was made, and an unplanned result leaves the
            // plan without steps.
            Assert.Equal(planned, plan.develop(V3Clock(model), archive, force));
            Assert.Equal("MULTISYNC (Clock A/1000)", plan.targetDescription);
            if (!planned)
            {
                Assert.Empty(plan);
                return;
            }
            // A planned upgrade is exactly a file send to spi_scratch followed by a reboot.
            Assert.Equal(new[] { UpgradeStep.Action.SEND_FILE, UpgradeStep.Action.REBOOT }, plan.Select(s => s.action).ToArray());
            Assert.Equal("spi_scratch", plan[0].filename);
            // Same, not Equal: the step carries the archive's own array, and the total size is its
            // 17 bytes.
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
            // Forcing changes nothing when no section fits the clock, and two failed develops
            // leave the total size at 0.
            Assert.False(plan.develop(V3Clock("MULTISYNC 3.10r1"), archive, false));
            Assert.False(plan.develop(V3Clock("MULTISYNC 3.10r1"), archive, true));
            Assert.Equal(0, plan.totalDataSize);
        }

        [Fact]
        public void PasswordPolicyRefusesShortLongFewKindsAndTheUserName()
        {
            var set = new SnmpSet();
            // The policy asks for 8 to 12 characters, 3 of the 4 character kinds, and no user name
            // inside the password.
            set.Set("system.security_policy.password.min_length", 8u);
            set.Set("system.security_policy.password.max_length", 12u);
            set.Set("system.security_policy.password.n_of_four", 3u);
            set.Set("system.security_policy.password.cant_contain_username", true);
            set.Set("user.own.name", "admin");
            // Ab1# has only 4 characters, and Abcdefgh1234# below has 13.
            Assert.Contains("at least 8", frmPasswordChange.PolicyError(set, "Ab1#"));
            Assert.Contains("at most 12", frmPasswordChange.PolicyError(set, "Abcdefgh1234#"));
            // abcdefgh12 is long enough but uses only lower case and digits, which is 2 kinds.
            Assert.Contains("3 of", frmPasswordChange.PolicyError(set, "abcdefgh12"));
            // xAdmin12# has all 4 kinds and 9 characters, so only the user name rejects it, and
            // that match ignores case.
            Assert.Contains("user name", frmPasswordChange.PolicyError(set, "xAdmin12#"));
            // Clock2024# uses 4 kinds and clock2024# uses 3; both have 10 characters, so both
            // pass.
            Assert.Null(frmPasswordChange.PolicyError(set, "Clock2024#"));
            Assert.Null(frmPasswordChange.PolicyError(set, "clock2024#"));

            // a policy the clock did not give limits nothing; "false" lets the user name in
            set = new SnmpSet();
            set.Set("system.security_policy.password.cant_contain_username", false);
            set.Set("user.own.name", "admin");
            // With no length or kind settings given, the 5-character "admin" passes.
            Assert.Null(frmPasswordChange.PolicyError(set, "admin"));
        }

        /// <summary>
        /// Polls every 100 ms. The condition is tested before the clock, so a condition that
        /// becomes true right at the deadline still passes.
        /// </summary>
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
            FakeClocks.Network(); // a wrong answer would lead to the reboot step's broadcast
            var clock = new FakeClock.Clock(FakeClock.ClockSettings.Parse("address=127.0.2.2,module_serial=6201"));
            clock.Start();
            try
            {
                ClockConnectionInfo info;
                // The discovery message is the fake clock's own reply, parsed as if it came from
                // its loopback endpoint.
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
                    // execute runs on a pool thread so that this thread can poll the status window
                    // and cancel during the 10 s wait.
                    var run = Task.Run(() => plan.execute(conn, "admin", status, cancel.Token));
                    // Seeing the retry message shows that the file put was refused before the
                    // cancel arrives.
                    WaitFor(() => Ui.Texts(status).Contains("Try again in 10 seconds."), 10000);
                    cancel.Cancel();
                    Assert.True(run.Wait(10000));
                    Assert.False(run.Result);
                    // Cancelling makes execute return false and report the cancellation on the
                    // target's status line.
                    Assert.Contains("MULTISYNC (Clock 6201/6201): failed (Upgrade cancelled.)", Ui.Texts(status));
                }
                // No file reached the clock under the scratch name.
                Assert.Null(clock.StoredFile("spi_scratch"));
                Assert.Equal(clock.EngineBoots, clock.SessionBoots);
            }
            finally
            {
                // The clock is stopped in finally so that it goes away even when an assert fails.
                clock.Stop();
            }
        }

        [Fact]
        public void ExecuteFailsWhenNoClockAnswersAfterTheReboot()
        {
            // The reboot step finds the clock again by broadcast discovery (25 tries of 5 s), in the private network.
            // The clock stays silent after its restart.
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
                    // execute runs on this thread with no cancel token. reboot_ms=600000 is 600 s,
                    // far longer than the 125 s that 25 tries of 5 s take.
                    Assert.False(plan.execute(conn, "admin", status, CancellationToken.None));
                    // Both lines appear: the reconnect failure and the line for the finished
                    // upgrade step.
                    Assert.Contains("Unable to reconnect to clock.", Ui.Texts(status));
                    Assert.Contains("MULTISYNC (Clock 6202/6202): Upgrade clock done", Ui.Texts(status));
                }
            }
        }

        // Job 1 from the main window, in the private network: load an archive, discover, check the clock, press
        // Upgrade, log in (a wrong password, "Login failed.", the retry), change the password the clock asks to change
        // (one the policy refuses first), watch the status window to its summary, press OK, and see the new version.
        [Fact]
        public void UpgradeOneClockFromTheMainWindow()
        {
            // The image is the 17-byte version line plus 64 KiB of zeros, 65553 bytes in all.
            var image = Encoding.ASCII.GetBytes("MULTISYNC 3.12r1\n").Concat(new byte[64 * 1024]).ToArray();
            string summary = null;
            using (FakeClocks.StartInNetwork("address=10.8.0.5,module_serial=6203,name=Lab 6203,model=MULTISYNC 3.10r1,reboot_ms=2000,change_password=1"))
            {
                // step moves the test through the program's windows. Each branch acts only when
                // its window shows the expected state and then advances step, and a tick that
                // matches no branch does nothing.
                int step = 0;
                Ui.MainWindow(ArchiveTests.Make(11, "3.12r1", image), (main, forms) =>
                {
                    var lv = Ui.Named<ListView>(main, "lvClocks");
                    var clock = lv.Items.Cast<ListViewItem>().FirstOrDefault(i => i.SubItems[1].Text == "10.8.0.5");
                    var login = Ui.Find(forms, "Login");
                    var change = Ui.Find(forms, "Change password");
                    var status = Ui.Find(forms, "Upgrade status");
                    // Step 0 waits until the loaded archive is listed as "TNC100 3.12r1" and
                    // Discover is enabled.
                    if (step == 0 && Ui.Named<ListBox>(main, "lbFirmware").Items.Contains("TNC100 3.12r1") && Ui.Named<Button>(main, "btnDiscover").Enabled)
                    {
                        Ui.Named<Button>(main, "btnDiscover").PerformClick();
                        step = 1;
                    }
                    else if (step == 1 && clock != null && Ui.Named<Button>(main, "btnUpgrade").Enabled)
                    {
                        // Column 1 holds the address and column 2 the model, which must still be
                        // the old 3.10r1.
                        Assert.Equal("MULTISYNC 3.10r1", clock.SubItems[2].Text);
                        clock.Checked = true;
                        Ui.Named<Button>(main, "btnUpgrade").PerformClick();
                        step = 2;
                    }
                    else if ((step == 2 || step == 4) && login != null && Ui.Named<Panel>(login, "panelCredentials").Visible)
                    {
                        // Steps 2 and 4 share this branch: step 2 types a wrong password and step
                        // 4 the right one, and step++ moves to 3 or 5.
                        Ui.Named<TextBox>(login, "tbUser").Text = "admin";
                        Ui.Named<TextBox>(login, "tbAuth").Text = step == 2 ? "Wrong" : "Password";
                        Ui.Named<Button>(login, "btnOk").PerformClick();
                        step++;
                    }
                    else if (step == 3 && login != null && Ui.Named<Label>(login, "lblLogin").Text == "Login failed.")
                    {
                        // Dismissing the failure leads to the next credentials panel, which is
                        // handled at step 4.
                        Ui.Named<Button>(login, "btnLoginOk").PerformClick();
                        step = 4;
                    }
                    else if (step == 5 && change != null)
                    {
                        Ui.Named<TextBox>(change, "Current password").Text = "Password";
                        // Short1# has 7 characters, under the minimum of 8. PerformClick runs the
                        // check at once, so the error can be read straight after.
                        Ui.Named<TextBox>(change, "New password").Text = Ui.Named<TextBox>(change, "Confirm new password").Text = "Short1#";
                        Ui.Button(change, "OK").PerformClick();
                        // The message sits inside the window's first control, which is passed to
                        // Texts because Texts reads only direct children.
                        Assert.Contains("The new password must have at least 8 characters.", Ui.Texts(change.Controls[0]));
                        Ui.Named<TextBox>(change, "New password").Text = Ui.Named<TextBox>(change, "Confirm new password").Text = "N3w-Secret";
                        Ui.Button(change, "OK").PerformClick();
                        step = 6;
                    }
                    else if (step == 6 && status != null && Ui.Button(status, "OK") != null)
                    {
                        // The summary is taken before OK closes the status window.
                        summary = string.Join("|", Ui.Texts(status));
                        Ui.Button(status, "OK").PerformClick();
                        step = 7;
                    }
                    else if (step == 7 && status == null && clock != null && clock.SubItems[2].Text == "MULTISYNC 3.12r1")
                        main.Close();
                }, 180000);
            }
            // The summary counts the upgraded clock and names it by the name given to the fake
            // clock.
            Assert.Contains("1 units upgraded successfully", summary);
            Assert.Contains("Lab 6203", summary);
        }
    }
}
