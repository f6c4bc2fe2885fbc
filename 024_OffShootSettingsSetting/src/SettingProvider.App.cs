using FenleNex.Win.SharedDependencies.UpdateController.Types;
using OffShootSettings.utilities;

namespace OffShootSettings
{
    /// <summary>
    /// The app's names, version, release type and the OS it runs on, and the install locations of
    /// the tools it hands work to.
    /// </summary>
    public partial class SettingProvider
    {
        #region App

        public string AppName => Settings.SettingProvider.APPLICATION_NAME;

        public string AppNamePro => $"{AppName} Pro";

        public Version ApplicationVersion => ApplicationInfo.ApplicationVersion;

        /// <summary>
        /// The release type of this build, fixed by the ReleaseType setting.
        /// </summary>
        public static ReleaseTypeEnum AppReleaseType => Instance.GetValue<ReleaseTypeEnum>("ReleaseType");

        /// <summary>
        /// The Windows release from the OS version number; Windows 11 is version 10.0 from build
        /// 22000 on. Any other OS is Unknown.
        /// </summary>
        public OSVersion OSVersion
        {
            get
            {
                if (!OperatingSystem.IsWindows())
                    return OSVersion.Unknown;

                var version = Environment.OSVersion.Version;
                return (version.Major, version.Minor) switch
                {
                    (10, _) => version.Build >= 22000 ? OSVersion.Windows11 : OSVersion.Windows10,
                    (6, 3) => OSVersion.Windows81,
                    (6, 2) => OSVersion.Windows8,
                    (6, 1) => OSVersion.Windows7,
                    _ => OSVersion.Unknown
                };
            }
        }

        public int OSVersionBuild => Environment.OSVersion.Version.Build;

        /// <summary>
        /// The Scratch executable registered for ARRIRAW files, or null when there is none.
        /// </summary>
        public string ScratchInstallLocation => GetSetting("Scratch").GetValue<string>("InstallLocation");

        #endregion
    }
}
