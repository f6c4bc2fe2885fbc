using System;
using System.IO;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.StringExtensions
{
    public static class StringExtensions
    {
        private static readonly char[] _forbiddenFileCharacters = Path.GetInvalidFileNameChars().Union(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();

        /// <summary>
        /// A copy of the string that is not the same instance; null stays null.
        /// </summary>
        public static string SafeStringCopy(this string value)
        {
            return value == null ? null : new string(value.AsSpan());
        }

        /// <summary>
        /// Replaces the characters a file name may not hold by '_'.
        /// </summary>
        public static string ReplaceForbiddenFileCharacters(this string value)
        {
            return value == null ? null : new string(value.Select(c => _forbiddenFileCharacters.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Replaces the characters a folder path may not hold by '_', keeping the separators.
        /// </summary>
        public static string ReplaceForbiddenFolderCharacters(this string value)
        {
            var forbidden = _forbiddenFileCharacters.Except(new[] { '\\', '/' }).ToArray();
            return value == null ? null : new string(value.Select(c => forbidden.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Turns every run of the characters into one, e.g. "a\\\\b" with "\" gives "a\b".
        /// </summary>
        public static string RemoveDoubleCharacters(this string value, params string[] characters)
        {
            if (value == null || characters == null)
            {
                return value;
            }

            foreach (var character in characters.Where(character => !string.IsNullOrEmpty(character)))
            {
                var doubled = character + character;
                while (value.Contains(doubled))
                {
                    value = value.Replace(doubled, character);
                }
            }

            return value;
        }

        public static bool ContainsAny(this string value, StringComparison comparison, params string[] values)
        {
            return value != null && values != null && values.Any(v => !string.IsNullOrEmpty(v) && value.Contains(v, comparison));
        }

        public static bool StartsWithAny(this string value, StringComparison comparison, params string[] values)
        {
            return value != null && values != null && values.Any(v => !string.IsNullOrEmpty(v) && value.StartsWith(v, comparison));
        }

        public static bool EndsWithAny(this string value, StringComparison comparison, params string[] values)
        {
            return value != null && values != null && values.Any(v => !string.IsNullOrEmpty(v) && value.EndsWith(v, comparison));
        }

        /// <summary>
        /// Removes every leading occurrence of the values.
        /// </summary>
        public static string TrimStartAny(this string value, StringComparison comparison, params string[] values)
        {
            string match;
            while (value != null && (match = values?.FirstOrDefault(v => !string.IsNullOrEmpty(v) && value.StartsWith(v, comparison))) != null)
            {
                value = value.Substring(match.Length);
            }

            return value;
        }

        /// <summary>
        /// Removes every trailing occurrence of the values.
        /// </summary>
        public static string TrimEndAny(this string value, StringComparison comparison, params string[] values)
        {
            string match;
            while (value != null && (match = values?.FirstOrDefault(v => !string.IsNullOrEmpty(v) && value.EndsWith(v, comparison))) != null)
            {
                value = value.Substring(0, value.Length - match.Length);
            }

            return value;
        }

        /// <summary>
        /// The first position at which one of the values occurs, or -1.
        /// </summary>
        public static int FirstIndexOf(this string value, StringComparison comparison, params string[] values)
        {
            if (value == null || values == null)
            {
                return -1;
            }

            var positions = values.Where(v => !string.IsNullOrEmpty(v)).Select(v => value.IndexOf(v, comparison)).Where(position => position >= 0).ToList();
            return positions.Count == 0 ? -1 : positions.Min();
        }

        /// <summary>
        /// Replace that also tells whether anything was replaced (replaced is only ever set, never
        /// cleared, so it can collect over several calls).
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison, ref bool replaced)
        {
            if (value == null || string.IsNullOrEmpty(oldValue) || value.IndexOf(oldValue, comparison) < 0)
            {
                return value;
            }

            replaced = true;
            return value.Replace(oldValue, newValue, comparison);
        }

    }
}
