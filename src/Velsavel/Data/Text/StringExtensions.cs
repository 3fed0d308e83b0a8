using System;

namespace Velsavel.Data.Text
{
    /// <summary>
    /// Provides some splitting based on the C# System.String functions
    /// clearly they don't know how to split when no char/string is found
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Splits the on first.
        /// </summary>
        /// <param name="strVal">The string val.</param>
        /// <param name="needle">The needle.</param>
        /// <returns></returns>
        public static string[] SplitOnFirst(this string strVal, char needle)
        {
            // A null string yields an empty array, not null, so callers must check Length before
            // reading element 0.
            if (strVal == null)
            {
                return new string[0];
            }

            int pos = strVal.IndexOf(needle);
            // Only the first occurrence splits. For example, "a=b=c" on '=' gives {"a", "b=c"},
            // and a trailing needle, as in "ab=", gives {"ab", ""}.
            if (pos != -1)
            {
                return new[] { strVal.Substring(0, pos), strVal.Substring(pos + 1) };
            }
            // With no needle found, the whole string comes back as the only element, so element 1
            // exists only when a split happened.
            return new[] { strVal };
        }

        /// <summary>
        /// Splits the on first.
        /// </summary>
        /// <param name="strVal">The string val.</param>
        /// <param name="needle">The needle.</param>
        /// <returns></returns>
        public static string[] SplitOnFirst(this string strVal, string needle)
        {
            if (strVal == null)
            {
                return new string[0];
            }

            // An empty needle matches at index 0, giving {"", strVal}.
            int pos = strVal.IndexOf(needle);
            if (pos != -1)
            {
                // Adding needle.Length skips the whole needle, so "key::val" on "::" gives {"key",
                // "val"}.
                return new[] { strVal.Substring(0, pos), strVal.Substring(pos + needle.Length) };
            }
            return new[] { strVal };
        }

        /// <summary>
        /// Splits the on last.
        /// </summary>
        /// <param name="strVal">The string val.</param>
        /// <param name="needle">The needle.</param>
        /// <returns></returns>
        public static string[] SplitOnLast(this string strVal, char needle)
        {
            if (strVal == null)
            {
                return new string[0];
            }

            int pos = strVal.LastIndexOf(needle);
            if (pos != -1)
            {
                // This splits at the last occurrence, so "a=b=c" on '=' gives {"a=b", "c"}.
                return new[] { strVal.Substring(0, pos), strVal.Substring(pos + 1) };
            }
            return new[] { strVal };
        }

        /// <summary>
        /// Splits the on last.
        /// </summary>
        /// <param name="strVal">The string val.</param>
        /// <param name="needle">The needle.</param>
        /// <returns></returns>
        public static string[] SplitOnLast(this string strVal, string needle)
        {
            if (strVal == null)
            {
                return new string[0];
            }

            int pos = strVal.LastIndexOf(needle);
            if (pos != -1)
            {
                return new[] { strVal.Substring(0, pos), strVal.Substring(pos + needle.Length) };
            }
            return new[] { strVal };
        }
    }
}
