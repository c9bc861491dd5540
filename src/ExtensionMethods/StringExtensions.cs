/*
 * Formats text with named and numbered placeholders. Each {name} or {n} token is rewritten to a
 * sequential positional index, and its value is collected in order of appearance. The rewritten
 * text and the collected values are then passed to String.Format with the optional provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExtensionMethods
{
    /// <summary>
    /// Formatting improvements.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Named string interpolation extension.
        /// </summary>
        /// <param name="format">The string to reformat.</param>
        /// <param name="source">Object containing properties used to reformat the string.</param>
        public static string FormatWith(this string format, params object[] source)
        {
           return FormatWith(format, null, source);
        }

        /// <summary>
        /// Named string interpolation extension.
        /// </summary>
        /// <param name="format">The string to reformat.</param>
        /// <param name="provider">Separate format from output</param>
        /// <param name="source">Object containing properties used to reformat the string.</param>
        public static string FormatWith(this string format, IFormatProvider provider, params object[] source)
        {
            if (format == null)
                throw new ArgumentNullException("format");

            // Matches a run of opening braces, a name of word characters, dots or square brackets,
            // an optional :format part, and a run of closing braces.
            var r = new Regex(@"(?<start>\{)+(?<property>[\w\.\[\]]+)(?<format>:[^}]+)?(?<end>\})+",
              RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            var properties = (Dictionary<string, object>)null;

            var values = new List<object>();
            string rewrittenFormat = r.Replace(format, (m => {
                var startGroup = m.Groups["start"];
                var propertyGroup = m.Groups["property"];
                var formatGroup = m.Groups["format"];
                var endGroup = m.Groups["end"];

                var index = 0;
                // A numeric name picks an argument by position, so "{1} {0}" collects source[1]
                // and then source[0], and becomes "{0} {1}".
                if (Int32.TryParse(propertyGroup.Value, out index))
                {
                    if (index >= source.Length)
                        throw new FormatException("Index out of range");
                    values.Add(source[index]);
                }
                else
                {
                    // Property values of the first source object are read once, at the first named
                    // token, and reused for later names; name lookup is case-sensitive because the
                    // dictionary uses the default string comparer.
                    if ((properties == null) && (source.Length > 0))
                        properties = TypeDescriptor.GetProperties(source[0])
                          .Cast<PropertyDescriptor>()
                          .ToDictionary(x => x.Name, x => x.GetValue(source[0]));
                    object arg;
                    if ((properties == null) || !properties.TryGetValue(propertyGroup.Value, out arg))
                        throw new FormatException("key not present");
                    values.Add(arg);
                }

                // Brace counts and the format suffix are kept, and the index is the position of
                // the value just added, so a first token {name:N2} becomes {0:N2}.
                return new string('{', startGroup.Captures.Count) + (values.Count - 1) +
                  formatGroup.Value + new string('}', endGroup.Captures.Count);
            }
          ));

            return String.Format(provider, rewrittenFormat, values.ToArray());
        }
    }
}
