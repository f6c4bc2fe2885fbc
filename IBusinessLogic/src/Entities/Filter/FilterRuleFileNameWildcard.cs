/*
 * Filters files by matching their names against wildcard patterns, ignoring case: '*' matches any
 * run of characters and '?' matches exactly one. Like the extension rule, it evaluates the linked
 * rule first and leaves non-file items with a null result. Results are merged through the base
 * Passes with the linked rule's operator. Patterns starting with a dot are widened into suffix
 * matches before use.
 */
using System.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace IBusinessLogic.Entities.Filter
{
    public class FilterRuleFileNameWildcard : FilterRuleBase, IFilterRule
    {
        [JsonProperty("wildcards")]
        public string[] Wildcards { get; set; }

        public FilterRuleFileNameWildcard()
        {
            FilterRule = "filenameWildcard";
        }

        public bool? Passes(IFileSystemInformation fileSystemInformation)
        {
            try
            {
                var linkedPasses = LinkedFilterRule?.Passes(fileSystemInformation);

                bool? filterRulePasses = null;
                if (fileSystemInformation is IFileInformation fileInformation)
                {
                    // Example: ".txt" becomes "*.txt", which matches "notes.txt".
                    string[] normalizedWildcards = Wildcards.Select(NormalizeWildcard).ToArray();

                    switch (ComparisonType)
                    {
                        case FilterRuleComparisonType.INCLUDE:
                            filterRulePasses = normalizedWildcards.Any(pattern => WildcardMatch(fileInformation.Name, pattern));
                            break;
                        case FilterRuleComparisonType.EXCEPT:
                            filterRulePasses = normalizedWildcards.All(pattern => !WildcardMatch(fileInformation.Name, pattern));
                            break;
                        default:
                            filterRulePasses = false;
                            break;
                    }
                }

                return Passes(filterRulePasses, linkedPasses, LinkedFilterRule?.Operator);
            }
            catch (Exception)
            {
                // Any exception during evaluation makes the item fail the filter.
                return false;
            }
        }
        /// <summary>
        /// Greedy matcher that remembers only the latest '*'. On a mismatch it returns there and
        /// lets that star swallow one more text character. Example: "a*c" against "abc": 'a'
        /// matches, the star is recorded at text index 1, and 'c' against 'b' fails. The retry
        /// resumes at text index 2, where 'c' matches and the pattern ends, so the result is true.
        /// </summary>
        private bool WildcardMatch(string text, string pattern)
        {
            // Lowercasing both sides is what makes matching case-insensitive.
            text = text.ToLower();
            pattern = pattern.ToLower();

            int textLength = text.Length;
            int patternLength = pattern.Length;
            int ti = 0, pi = 0;
            // Text position where the latest star began and that star's pattern index; -1 until a
            // star is seen.
            int backtrackTextIndex = -1, backtrackPatternIndex = -1;

            while (ti < textLength)
            {
                if (pi < patternLength)
                {
                    if (pattern[pi] == '?' || pattern[pi] == text[ti])
                    {
                        ti++;
                        pi++;
                        continue;
                    }
                }

                // A star is first tried as matching nothing; the saved positions allow widening it
                // later.
                if (pi < patternLength && pattern[pi] == '*')
                {
                    backtrackTextIndex = ti;
                    backtrackPatternIndex = pi;
                    pi++;
                }
                else if (backtrackPatternIndex != -1)
                {
                    // Retry with the star covering one more text character.
                    pi = backtrackPatternIndex + 1;
                    ti = backtrackTextIndex + 1;
                    backtrackTextIndex++;
                }
                else
                {
                    // Mismatch with no earlier star to fall back on.
                    return false;
                }
            }

            // Once the text is used up, trailing stars can match empty, so "abc*" still matches
            // "abc".
            while (pi < patternLength && pattern[pi] == '*')
            {
                pi++;
            }

            return pi == patternLength;
        }

        private string NormalizeWildcard(string wildcard)
        {
            if (wildcard.StartsWith("."))
            {
                return "*" + wildcard;
            }

            return wildcard;
        }

        public IFilterRule DeepCopy()
        {
            var deepCopy = (FilterRuleFileNameWildcard)MemberwiseClone();
            deepCopy.Wildcards = new string[Wildcards.Length];
            Wildcards.CopyTo(deepCopy.Wildcards, 0);
            deepCopy.LinkedFilterRule = LinkedFilterRule?.DeepCopy();

            return deepCopy;
        }
    }
}
