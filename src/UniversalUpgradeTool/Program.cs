/*
 * Starts the upgrader window with visual styles and GDI text rendering, and exposes the assembly's
 * title and three-part version.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
    static class Program
    {
        public static string Title
        {
            // With no AssemblyTitle attribute, GetCustomAttribute gives null and reading Title
            // throws.
            get { return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title; }
        }

        public static string Version
        {
            // ToString(3) gives major.minor.build, e.g. 1.4.2 from 1.4.2.0.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created.
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new UniversalUpgrader();
            // Mono's font scaling shrinks the window below the MinimumSize that its layout needs; Windows keeps it.
            form.Load += (sender, e) => form.Size = new System.Drawing.Size(Math.Max(form.Width, form.MinimumSize.Width),
                Math.Max(form.Height, form.MinimumSize.Height));
            Application.Run(form);
        }
    }
}
