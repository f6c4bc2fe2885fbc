/*
 * Formats a Version as dotted text for display.
 */
namespace FenleNex.Win.SharedDependencies.Utilities.Formatting
{
    public static class VersionFormatting
    {
        /// <summary>
        /// "Major.Minor.Build", with ".Revision" appended when includeSubBuildNumber is set.
        /// </summary>
        public static string ToFriendlyString(this Version version, bool includeSubBuildNumber = true)
        {
            var friendly = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
            return includeSubBuildNumber ? $"{friendly}.{Math.Max(version.Revision, 0)}" : friendly;
        }
    }
}
