/*
 * IgnorePatternHelper compares this pattern against every path component except the last.
 */
using System;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL.Ignore
{
    internal class IgnoreFolder: IIgnorePattern
    {
        public string Pattern { get; }

        public IgnoreFolder(string pattern)
        {
            // Trailing slashes are removed so that "clips/" compares equal to the component
            // "clips".
            this.Pattern = pattern.TrimEnd('/');
        }
    }
}
