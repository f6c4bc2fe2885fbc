using System.Diagnostics;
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

        #region App start and links

        /// <summary>
        /// The app's automation protocol, as the Explorer menu, the onboarding pages and other programs call it.
        /// </summary>
        public const string URL_PROTOCOL = "offshoot://";

        /// <summary>
        /// The roaming data folder name of the app's earlier name, moved into the current one at start.
        /// </summary>
        private const string LEGACY_ROAMING_FOLDER = "Hedge";

        /// <summary>
        /// Recent folders are kept as one registry string, entries separated by this character (which no Windows
        /// path holds). The newest recent folder comes first.
        /// </summary>
        private const char LIST_SEPARATOR = '|';

        private const int MAX_RECENT_FOLDERS = 10;

        private bool _diskStateVisible;

        /// <summary>
        /// The store, where licences are bought, extended and their activations managed.
        /// </summary>
        public const string STORE_HOME = "https://store.vendor.example";

        /// <summary>
        /// The automation URL of a command, e.g. "offshoot://quit".
        /// </summary>
        public static string GetUrlString(string command) => URL_PROTOCOL + command;

        /// <summary>
        /// Debug view: whether the nodes show their disk state. Kept for the session only.
        /// </summary>
        public bool DiskStateVisible
        {
            get => _diskStateVisible;
            set
            {
                _diskStateVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the app's name, version, release type and OS to the log, once at start.
        /// </summary>
        public void LogApplicationVersion()
        {
            _logger.Info($"{AppName} {ApplicationVersion} ({AppReleaseType}) on {Environment.OSVersion}, .NET {Environment.Version}");
        }

        /// <summary>
        /// Moves the roaming data of the app's earlier name into the current folder and leaves a junction (a symbolic
        /// link off Windows) in its place, through the RoamingDataMigrator.
        /// </summary>
        public void MigrateRoamingFolder()
        {
            new RoamingDataMigrator(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LEGACY_ROAMING_FOLDER,
                Settings.SettingProvider.APPLICATION_NAME,
                CreateJunction,
                path => File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)).Migrate();
        }

        private static bool CreateJunction(string linkPath, string targetPath)
        {
            if (!OperatingSystem.IsWindows())
            {
                Directory.CreateSymbolicLink(linkPath, targetPath);
                return true;
            }

            using var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{linkPath}\" \"{targetPath}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            process.WaitForExit();
            return process.ExitCode == 0;
        }

        #endregion

        #region Recent folders

        /// <summary>
        /// The folders last chosen as source, relative to their storage's root, newest first.
        /// </summary>
        public List<string> RecentSources => ReadList("RecentSources");

        /// <summary>
        /// The folders last chosen as destination, relative to their storage's root, newest first.
        /// </summary>
        public List<string> RecentDestinations => ReadList("RecentDestinations");

        public void AddRecentSource(string path) => AddRecent("RecentSources", path);

        public void AddRecentDestination(string path) => AddRecent("RecentDestinations", path);

        public void ClearRecentSources() => DeleteValue("RecentSources");

        public void ClearRecentDestinations() => DeleteValue("RecentDestinations");

        /// <summary>
        /// Puts the path first, once (case ignored), keeping the newest ten.
        /// </summary>
        private void AddRecent(string key, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            var recent = ReadList(key);
            recent.RemoveAll(entry => entry.Equals(path, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, path);
            SetValue(key, string.Join(LIST_SEPARATOR, recent.Take(MAX_RECENT_FOLDERS)));
        }

        #endregion

        private List<string> ReadList(string key) =>
            GetValue<string>(key).Split(LIST_SEPARATOR, StringSplitOptions.RemoveEmptyEntries).ToList();
    }
}
