/*
 * Array and string helpers for matching: two Compare overloads test whether elements of one array
 * equal elements of another starting at an offset, and IndexOf finds the first character that
 * meets a condition.
 */
using System;
using System.Collections.Generic;

namespace ExtensionMethods
{
    public static class ConfigExtensions
    {
        public static bool Compare<T>(this T[] c, T[] c2, int offset)
        {
            if (c2 == null && c == null)
                return true;

            if (c2 == null || c == null)
                return false;

            // All of c must fit inside c2 from offset, so [2,3] against [1,2,3] matches at offset
            // 1, but at offset 2 it would need length 4 and returns false.
            if (c2.Length < offset + c.Length)
                return false;

            for (int i = 0; i < c.Length; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(c[i], c2[offset + i]))
                    return false;
            }
            return true;
        }

        public static bool Compare<T>(this T[] c, T[] c2, int offset, int max)
        {
            if (max > c.Length)
                return false;

            if (max + offset > c2.Length)
                return false;

            for (int i = 0; i < max; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(c[i], c2[offset + i]))
                    return false;
            }
            return true;

        }

        public static int IndexOf(this string source, Func<char, bool> predicate)
        {
            var index = 0;

            foreach (var c in source)
            {
                if (predicate(c))
                    return index;
                ++index;
            }

            return -1;
        }
    }
}
