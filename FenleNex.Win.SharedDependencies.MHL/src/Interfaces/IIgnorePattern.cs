/*
 * Exposes the pattern string that IgnorePatternHelper compares path components against.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    internal interface IIgnorePattern
    {
        public string Pattern { get; }
    }
}
