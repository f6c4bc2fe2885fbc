using System;

namespace FenleNex.Win.SharedDependencies.UpdateController.Types
{
    /// <summary>
    /// One version offered in the list of versions (JSON array read by <see cref="UpdateController.GetVersions"/>).
    /// </summary>
    public class VersionItem
    {
        public Version Version { get; set; }

        public ReleaseTypeEnum ReleaseType { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string DownloadUrl { get; set; }
    }
}
