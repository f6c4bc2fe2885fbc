/*
 * IgnorePatternHelper compares this pattern case-insensitively against every component of a path.
 */
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Ignore
{
    internal class IgnoreAny: IIgnorePattern
    {
        public string Pattern { get; }

        public IgnoreAny(string pattern)
        {
            Pattern = pattern;
        }
    }
}
