/*
 * Starts the main window on a UI thread through Ui.Run, answers the EULA box with one button, and
 * notes the window title seen while it shows and whether an "Open" dialog followed. The fact
 * stores a false acceptance flag before the first and third starts so that those show the EULA;
 * the second start keeps the flag that Accept saved.
 */
using System.Linq;
using System.Windows.Forms;
using UniversalUpgradeTool.Properties;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    [Collection("UI")]
    public class StartTests
    {
        // Starts the program's main window, answers the EULA with the given button and cancels the .tek file dialog.
        static string Start(string eulaButton, out bool askedForFile)
        {
            string title = null;
            bool asked = false, declined = false;
            Ui.Run(() => new UniversalUpgrader(), (main, forms) =>
            {
                // This runs on every tick after Decline was pressed: a main window that is not yet
                // disposed by then fails the run.
                Assert.False(declined && !main.IsDisposed, "Decline left the window open");
                var eula = Ui.Find(forms, "Confirm Eula");
                if (eula != null)
                {
                    Assert.Contains("SOLRENOR END USER LICENCE AGREEMENT", eula.Controls.OfType<TextBox>().Single().Text);
                    // The title is taken only while the EULA shows, so it stays null when the EULA
                    // is skipped.
                    title = main.Text;
                    declined = eulaButton == "Decline";
                    Ui.Button(eula, eulaButton).PerformClick();
                    return;
                }
                var fileDialog = forms().FirstOrDefault(f => f.Visible && f != main && f.Text.Contains("Open"));
                if (fileDialog != null)
                {
                    asked = true;
                    fileDialog.Close();
                }
            });
            askedForFile = asked;
            // Reload re-reads the stored settings, so the asserts that follow see what was stored
            // during the run rather than this thread's cached values.
            Settings.Default.Reload();
            return title;
        }

        [Fact]
        public void EulaAcceptOpensTheWindowAndDeclineClosesIt()
        {
            bool askedForFile;
            Settings.Default.HasAcceptedEULA = false;
            Settings.Default.Save();
            Assert.Equal(Program.Title + " " + Program.Version, Start("Accept", out askedForFile));
            Assert.True(Settings.Default.HasAcceptedEULA);
            Assert.True(askedForFile);

            // With the flag still true the EULA is skipped, so no title is taken, but the file
            // dialog is still opened.
            Assert.Null(Start("Accept", out askedForFile));
            Assert.True(askedForFile);

            Settings.Default.HasAcceptedEULA = false;
            Settings.Default.Save();
            Assert.NotNull(Start("Decline", out askedForFile));
            Assert.False(Settings.Default.HasAcceptedEULA);
            Assert.False(askedForFile);
        }
    }
}
