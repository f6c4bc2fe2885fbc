/*
 * IgnorePatternHelper compares this pattern case-insensitively against only the last path
 * component.
 */
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Ignore
{
    internal class IgnoreFile: IIgnorePattern
    {
        public string Pattern { get; }

        public IgnoreFile(string pattern)
        {
            Pattern = pattern;
        }
    }
}
