using System;
using System.Reflection;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
    static class Program
    {
        public static string Title
        {
            get { return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title; }
        }

        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UniversalUpgrader());
        }
    }
}
