using FenleNex.Win.SharedDependencies.UpdateController.Types;

namespace FenleNex.Win.SharedDependencies.UpdateController
{
    /// <summary>
    /// Which versions a licence allows: the running one, the latest one, and the newest one it may roll back to.
    /// </summary>
    public class VersionInformation
    {
        public bool RunningVersionAllowedToRun { get; set; }

        public bool AllowedToUpdateToLatestVersion { get; set; }

        public VersionItem LatestVersion { get; set; }

        public VersionItem RollbackVersion { get; set; }
    }
}
