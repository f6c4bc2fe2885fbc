namespace FenleNex.Win.SharedDependencies.UIComponents.Components.Ribbon
{
    /// <summary>
    /// What the ribbon tells about: the running version and its release type, the licence or trial, and the
    /// updates found.
    /// </summary>
    public class RibbonInfo
    {
        public Version RunningVersion { get; set; }

        public RibbonReleaseType RibbonReleaseType { get; set; }

        public bool Licensed { get; set; }

        public bool Trial { get; set; }

        public int NumberOfDaysLeftInTrial { get; set; }

        /// <summary>
        /// The text shown when there is neither a licence nor a trial.
        /// </summary>
        public string UnlicensedText { get; set; }

        public int NumberOfUpdates { get; set; }
    }
}
