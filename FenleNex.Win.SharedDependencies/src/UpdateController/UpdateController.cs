using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.UpdateController.Types;
using log4net;
using Newtonsoft.Json;

namespace FenleNex.Win.SharedDependencies.UpdateController
{
    /// <summary>
    /// Reads the list of offered versions (a JSON array of <see cref="VersionItem"/>) from a URL or file, and tells
    /// which of them are newer than the running version and which a licence allows.
    /// </summary>
    public class UpdateController
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static UpdateController _instance;

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private string _versionsUrl;
        private Version _runningVersion;
        private bool _betaUpdates;

        public static UpdateController Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new UpdateController();

                return _instance;
            }
        }

        /// <summary>
        /// Sets where the list of versions is read (http(s) URL, file URL or path), the running version and whether
        /// betas are offered.
        /// </summary>
        public void Initialize(string versionsUrl, Version runningVersion, bool betaUpdates)
        {
            _versionsUrl = versionsUrl;
            _runningVersion = runningVersion;
            _betaUpdates = betaUpdates;
        }

        /// <summary>
        /// All offered versions; an empty list when the list cannot be read.
        /// </summary>
        public async Task<List<VersionItem>> GetVersions()
        {
            if (string.IsNullOrEmpty(_versionsUrl))
                return new List<VersionItem>();

            try
            {
                string json;
                if (Uri.TryCreate(_versionsUrl, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    json = await _httpClient.GetStringAsync(uri);
                else
                    json = await File.ReadAllTextAsync(uri != null && uri.IsFile ? uri.LocalPath : _versionsUrl);

                return JsonConvert.DeserializeObject<List<VersionItem>>(json) ?? new List<VersionItem>();
            }
            catch (Exception e)
            {
                _logger.Error("Could not read the list of versions from " + _versionsUrl, e);
                return new List<VersionItem>();
            }
        }

        /// <summary>
        /// The versions newer than <paramref name="version"/>, newest first; betas only when <paramref name="beta"/> is set.
        /// </summary>
        public static List<VersionItem> GetNewVersions(Version version, List<VersionItem> items, bool beta)
        {
            return items
                .Where(item => item.Version > version)
                .Where(item => beta || item.ReleaseType == ReleaseTypeEnum.Release)
                .OrderByDescending(item => item.Version)
                .ToList();
        }

        public async Task<bool> UpdatesAvailable()
        {
            return GetNewVersions(_runningVersion, await GetVersions(), _betaUpdates).Count > 0;
        }

        /// <summary>
        /// Opens the download page of the newest version, if there is a newer one.
        /// </summary>
        public async Task OpenUpdateDialog(bool showWhenUpToDate)
        {
            var newVersions = GetNewVersions(_runningVersion, await GetVersions(), _betaUpdates);
            if (newVersions.Count == 0)
            {
                _logger.Info("No newer version available");
                return;
            }

            Process.Start(new ProcessStartInfo(newVersions[0].DownloadUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// Which versions a licence with updates until <paramref name="updatesUntil"/> may run and update to
        /// (the allowed-version callback of the licence controller). A licence without an end date allows all.
        /// </summary>
        public async Task<VersionInformation> GetAllowedVersionInformation(VersionInformation previous, DateTime? updatesUntil, string[] closedBeta)
        {
            var releases = GetNewVersions(new Version(0, 0), await GetVersions(), _betaUpdates);
            var allowed = releases.Where(item => !updatesUntil.HasValue || item.ReleaseDate <= updatesUntil.Value).ToList();
            var running = releases.FirstOrDefault(item => item.Version == _runningVersion);

            return new VersionInformation
            {
                LatestVersion = releases.FirstOrDefault(),
                RollbackVersion = allowed.FirstOrDefault(),
                RunningVersionAllowedToRun = running == null || allowed.Contains(running),
                AllowedToUpdateToLatestVersion = releases.Count == 0 || allowed.Contains(releases[0])
            };
        }
    }
}
