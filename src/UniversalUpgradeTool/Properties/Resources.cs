/*
 * Each property opens its embedded stream anew on every access: License reads the whole text, and
 * SolrenorLogo builds a new Bitmap each time.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace UniversalUpgradeTool.Properties
{
    // The program's own resources, embedded from src/UniversalUpgradeTool/Resources.
    internal static class Resources
    {
        static Stream Open(string name)
        {
            // A missing name gives a null stream.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("UniversalUpgradeTool.Resources." + name);
        }

        internal static string License
        {
            get
            {
                using (var reader = new StreamReader(Open("License.txt")))
                    return reader.ReadToEnd();
            }
        }

        internal static Bitmap SolrenorLogo
        {
            get { return new Bitmap(Open("SolrenorLogo.png")); }
        }
    }
}
