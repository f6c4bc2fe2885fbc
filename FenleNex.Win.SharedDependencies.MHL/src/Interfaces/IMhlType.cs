/*
 * Exposes the version string of a manifest model; MediaHashList returns its ListVersion.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    internal interface IMhlType
    {
        string MhlVersion { get; }
    }
}
