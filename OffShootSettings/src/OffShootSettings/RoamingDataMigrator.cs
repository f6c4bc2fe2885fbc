using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace OffShootSettings
{
    /// <summary>
    /// Migrates roaming data from a legacy folder to its current location and preserves compatibility via a junction.
    /// The migrator removes obsolete cache folders and log files that should not be carried forward.
    /// </summary>
    public class RoamingDataMigrator
    {
        private readonly string _appDataRoot;
        private readonly string _legacyFolderName;
        private readonly string _currentFolderName;
        private readonly Func<string, string, bool> _createJunction;
        private readonly Func<string, bool> _isReparsePoint;

        private const string LEGACY_ONBOARDING_WEBVIEW_CACHE_FOLDERNAME = "OnboardingCache";
        private const string LEGACY_PDF_PRINTING_WEBVIEW_CACHE_FOLDERNAME = "PDFCache";
        private const string LEGACY_HEDGELOG = "Hedge.log";
        private const string LEGACY_CALLBACKLOG = "HedgeCallback.log";

        /// <summary>
        /// Creates a new <see cref="RoamingDataMigrator"/>.
        /// </summary>
        /// <param name="appDataRoot">The root app-data directory to scan.</param>
        /// <param name="legacyFolderName">The legacy folder name to migrate from.</param>
        /// <param name="currentFolderName">The destination folder name to migrate to.</param>
        /// <param name="createJunction">Creates the compatibility junction from the legacy path to the current path.</param>
        /// <param name="isReparsePoint">Returns whether a path is already a reparse point (for example, a junction).</param>
        public RoamingDataMigrator(string appDataRoot, string legacyFolderName, string currentFolderName, Func<string, string, bool> createJunction, Func<string, bool> isReparsePoint)
        {
            _appDataRoot = appDataRoot;
            _legacyFolderName = legacyFolderName;
            _currentFolderName = currentFolderName;
            _createJunction = createJunction;
            _isReparsePoint = isReparsePoint;
        }

        /// <summary>
        /// Performs the roaming folder migration when the legacy folder exists and is not already a reparse point.
        /// If the destination already exists, legacy folders with cache names and legacy log files are removed instead of moved.
        /// </summary>
        public void Migrate()
        {
            var legacyPath = Path.Combine(_appDataRoot, _legacyFolderName);
            var currentPath = Path.Combine(_appDataRoot, _currentFolderName);
            if (!Directory.Exists(legacyPath)) return;
            // A reparse point here means the junction from an earlier run is in place, which makes
            // the migration idempotent and avoids moving data back into itself.
            if (_isReparsePoint(legacyPath)) return;
            // Steps are buffered and only written to the log on failure, showing how far a partial
            // migration got.
            var actions = new List<string>();

            try
            {
                actions.Add($"Migrating roaming folder from '{legacyPath}' to '{currentPath}'");

                // When the current folder exists, entries are moved one by one; a single
                // Directory.Move would fail because the target exists.
                if (Directory.Exists(currentPath))
                {
                    foreach (var dir in Directory.GetDirectories(legacyPath))
                    {
                        // The match is a substring test on the full path, so any subfolder whose
                        // path contains these names, including via the legacy root path, is
                        // deleted rather than moved.
                        if (dir.Contains(LEGACY_ONBOARDING_WEBVIEW_CACHE_FOLDERNAME, StringComparison.OrdinalIgnoreCase) ||
                            dir.Contains(LEGACY_PDF_PRINTING_WEBVIEW_CACHE_FOLDERNAME, StringComparison.OrdinalIgnoreCase))
                        {
                            actions.Add($"Deleting cache directory '{dir}'");
                            Directory.Delete(dir, true);
                            continue;
                        }

                        actions.Add($"Moving directory '{dir}' to '{Path.Combine(currentPath, Path.GetFileName(dir))}'");
                        // A same-named folder already under the current path is merged into,
                        // keeping its own files.
                        MergeDirectory(dir, Path.Combine(currentPath, Path.GetFileName(dir)));
                    }

                    foreach (var file in Directory.GetFiles(legacyPath))
                    {
                        // Substring match on the full path also catches rotated logs such as
                        // Hedge.log.1 and deletes them.
                        if (file.Contains(LEGACY_HEDGELOG, StringComparison.OrdinalIgnoreCase) ||
                            file.Contains(LEGACY_CALLBACKLOG, StringComparison.OrdinalIgnoreCase))
                        {
                            actions.Add($"Deleting log file '{file}'");
                            File.Delete(file);
                            continue;
                        }

                        actions.Add($"Moving file '{file}' to '{Path.Combine(currentPath, Path.GetFileName(file))}'");
                        // A same-named file already in the current folder is newer and is kept;
                        // the legacy copy goes with the legacy folder below.
                        if (!File.Exists(Path.Combine(currentPath, Path.GetFileName(file))))
                            File.Move(file, Path.Combine(currentPath, Path.GetFileName(file)));
                    }

                    actions.Add($"Deleting legacy directory '{legacyPath}'");
                    // Recursive delete is needed so the legacy path is free for the junction; it
                    // only runs after every entry was moved or dropped.
                    Directory.Delete(legacyPath, true);
                }
                else
                {
                    // The move only succeeds on the same volume; across volumes it throws and the
                    // catch block logs the recorded steps.
                    actions.Add($"Moving legacy directory '{legacyPath}' to '{currentPath}'");
                    Directory.Move(legacyPath, currentPath);
                }

                actions.Add($"Creating junction from '{legacyPath}' to '{currentPath}'");
                // The junction lets code still using the legacy path reach the new data. Its bool
                // result is ignored, so a failed creation is still logged as success.
                _createJunction(legacyPath, currentPath);

                _logger.Info($"Migrated roaming folder '{legacyPath}' to '{currentPath}'");
            }
            catch (Exception ex)
            {
                actions.ForEach(log => { _logger.Info(log); });
                _logger.Error($"Failed to migrate roaming folder '{legacyPath}' to '{currentPath}'", ex);
            }
        }

        private static void MergeDirectory(string source, string target)
        {
            if (!Directory.Exists(target))
            {
                Directory.Move(source, target);
                return;
            }
            foreach (var dir in Directory.GetDirectories(source))
                MergeDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            foreach (var file in Directory.GetFiles(source))
                if (!File.Exists(Path.Combine(target, Path.GetFileName(file))))
                    File.Move(file, Path.Combine(target, Path.GetFileName(file)));
            Directory.Delete(source, true);
        }

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
