/*
 * Tests the .tek archive reader and firmware attached to the program's exe. Make writes archives
 * byte by byte, and Sample, built once with it, feeds all three tests. Two tests open it from
 * memory with TekArchive. The third appends it, with a size marker, to a copy of the exe and runs
 * that copy in its own application domain, where WatchAttached polls the UI and passes results
 * back through domain data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Archive;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, so the window-opening
    /// test runs alone among them.
    /// </summary>
    [Collection("UI")]
    public class ArchiveTests
    {
        // Writes a .tek archive in the format README.md describes: (type, version, data) per section.
        public static byte[] Make(params object[] sections)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Layout: "TEK1", a uint count, then per section a uint type, a one-byte version
            // length, the version, a uint data length and the data, closed by "TEK$". BinaryWriter
            // writes the uints little-endian.
            writer.Write(Encoding.ASCII.GetBytes("TEK1"));
            writer.Write((uint)(sections.Length / 3));
            for (int i = 0; i < sections.Length; i += 3)
            {
                var version = Encoding.ASCII.GetBytes((string)sections[i + 1]);
                var data = (byte[])sections[i + 2];
                // (uint)(int) first unboxes the boxed int and then converts it; casting the object
                // straight to uint would throw InvalidCastException.
                writer.Write((uint)(int)sections[i]);
                writer.Write((byte)version.Length);
                writer.Write(version);
                writer.Write((uint)data.Length);
                writer.Write(data);
            }
            writer.Write(Encoding.ASCII.GetBytes("TEK$"));
            return stream.ToArray();
        }

        /// <summary>
        /// Two sections of type 11 let the tests see which one Get picks.
        /// </summary>
        static readonly byte[] Sample = Make(11, "3.12r1", Encoding.ASCII.GetBytes("MULTISYNC 3.12r1\n"),
            3, "2.40r1", new byte[300], 11, "3.11r1", new byte[5]);

        [Fact]
        public void OpenReadsSectionsAndGetGivesTheFirstEnabledOfAType()
        {
            var archive = new TekArchive();
            Assert.True(archive.Open(new MemoryStream(Sample)));
            Assert.Equal(new[] { 11, 3, 11 }, archive.sections.Select(x => x.type));
            Assert.Equal("3.12r1", archive.Get(11).version);
            Assert.Equal(300, archive.Get(3).data.Length);
            Assert.Null(archive.Get(5));

            archive.sections[0].enabled = false;
            Assert.Equal("3.11r1", archive.Get(11).version);
        }

        [Fact]
        public void ABadOrShortArchiveIsRefusedAndKeepsTheOldSections()
        {
            var archive = new TekArchive();
            archive.Open(new MemoryStream(Sample));
            Assert.False(archive.Open(new MemoryStream(Sample, 0, Sample.Length - 10)));
            Assert.False(archive.Open(new MemoryStream(Encoding.ASCII.GetBytes("MZ not an archive at all"))));
            var huge = Make(11, "1", new byte[0]);
            // 4 magic bytes + 4 count + 4 type + 1 length byte + 1 version byte put the data
            // length at bytes 14 to 17, so byte 17 is its top byte, and 0x80 there makes
            // 0x80000000.
            huge[17] = 0x80; // the section's data length: 2^31
            Assert.False(archive.Open(new MemoryStream(huge)));
            Assert.Equal(3, archive.sections.Count);
        }

        // An archive appended to a copy of the exe with its marker is found at the start: the firmware is listed
        // and the Load button hidden. The copy runs as the entry assembly of its own application domain.
        [Fact]
        public void FirmwareAttachedToTheExeIsListedAtStart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "uut-attached-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string testDir = Path.GetDirectoryName(typeof(ArchiveTests).Assembly.Location);
            // The copied assemblies let the new domain find the tool's references under its
            // ApplicationBase.
            foreach (var file in Directory.GetFiles(testDir, "*.dll"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string exe = Path.Combine(dir, "UniversalUpgradeTool.exe");
            using (var output = File.Create(exe))
            {
                var program = File.ReadAllBytes(typeof(UniversalUpgrader).Assembly.Location);
                output.Write(program, 0, program.Length);
                output.Write(Sample, 0, Sample.Length);
                // The marker goes last, after the archive, and carries the archive's length in
                // bytes.
                var marker = Encoding.ASCII.GetBytes(String.Format("tekron[{0},tek]", Sample.Length));
                output.Write(marker, 0, marker.Length);
            }

            var domain = AppDomain.CreateDomain("attached", null, new AppDomainSetup { ApplicationBase = dir });
            // WatchAttached starts its watcher inside the new domain before the exe runs, so it
            // sees that domain's open forms and writes that domain's data.
            domain.DoCallBack(WatchAttached);
            var thread = new Thread(() => domain.ExecuteAssembly(exe));
            // Windows Forms needs an STA thread. Join returns once the main window closes and
            // ExecuteAssembly ends, or fails after 60 s.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000));
            Assert.Equal("TNC100 3.12r1|Net 2.40r1|TNC100 3.11r1", domain.GetData("firmware"));
            Assert.Equal(false, domain.GetData("loadVisible"));
            AppDomain.Unload(domain);
            Directory.Delete(dir, true);
        }

        // Runs in the copy's domain: accepts the EULA if asked, reads the main window, then closes it.
        static void WatchAttached()
        {
            new Thread(() =>
            {
                // 200 tries 300 ms apart give about 60 s, matching the Join timeout.
                for (int i = 0; i < 200; ++i)
                {
                    Thread.Sleep(300);
                    var forms = Application.OpenForms.Cast<Form>().ToArray();
                    var main = forms.OfType<UniversalUpgrader>().FirstOrDefault();
                    if (main == null || !main.IsHandleCreated)
                        continue;
                    var eula = forms.FirstOrDefault(f => f.Visible && f.Text == "Confirm Eula");
                    if (eula != null)
                    {
                        eula.Invoke((MethodInvoker)(() => Ui.Button(eula, "Accept").PerformClick()));
                        continue;
                    }
                    bool done = false;
                    main.Invoke((MethodInvoker)(() =>
                    {
                        var list = main.Controls.Find("lbFirmware", true).OfType<ListBox>().Single();
                        // An empty list means the firmware is not listed yet, so the loop tries
                        // again.
                        if (list.Items.Count == 0)
                            return;
                        AppDomain.CurrentDomain.SetData("firmware", String.Join("|", list.Items.Cast<string>()));
                        AppDomain.CurrentDomain.SetData("loadVisible", main.Controls.Find("btnLoad", true).Single().Visible);
                        done = true;
                        // Closing the main window ends the copied program, which lets the test's
                        // Join return.
                        main.Close();
                    }));
                    if (done)
                        return;
                }
            }) { IsBackground = true }.Start();
        }
    }
}
