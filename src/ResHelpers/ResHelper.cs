/*
 * The constructor resolves a name into a ResourceManager over this assembly, and S reads strings
 * through it. The two stream methods bypass the manager and open embedded resources by trailing or
 * exact name.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace ResHelpers
{
    // Looks up the program's string table; "[find]name" finds the table whose resource name ends in name.
    // Where no table is embedded, every lookup gives the caller's default text.
    public class ResHelper
    {
        public ResourceManager rm;
        private Assembly assembly = Assembly.GetExecutingAssembly();

        public ResHelper(string name, bool find)
        {
            // The prefix is only stripped; a search happens only when find is true.
            if (name.StartsWith("[find]"))
                name = name.Substring(6);
            // The first manifest name ending in name + ".resources" loses its 10-character suffix,
            // e.g. "App.Strings.resources" gives "App.Strings". With no match, rm stays null.
            if (find)
                name = assembly.GetManifestResourceNames().Where(x => x.EndsWith(name + ".resources"))
                    .Select(x => x.Substring(0, x.Length - 10)).FirstOrDefault();
            if (name != null)
                rm = new ResourceManager(name, assembly);
        }

        public string S(string key, string def)
        {
            try
            {
                // A key absent from the table gives null, so def is returned.
                return (rm == null ? null : rm.GetString(key)) ?? def;
            }
            catch (MissingManifestResourceException)
            {
                return def;
            }
        }

        public Stream FindManifestStream(string name)
        {
            // This returns the first match in manifest order, which may be a longer name with the
            // same ending.
            string found = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(name));
            return found == null ? null : assembly.GetManifestResourceStream(found);
        }

        public Stream ManifestStream(string name)
        {
            return assembly.GetManifestResourceStream(name);
        }
    }
}
