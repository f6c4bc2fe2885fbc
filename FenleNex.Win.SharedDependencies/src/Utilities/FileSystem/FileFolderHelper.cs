using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.FileSystem
{
    /// <summary>
    /// File and folder queries and shell actions on the local file system.
    /// </summary>
    public static class FileFolderHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsFile(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static bool IsFolder(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(path);
        }

        public static bool FileOrFolderExists(this string path)
        {
            return IsFile(path) || IsFolder(path);
        }

        /// <summary>
        /// True for a network (UNC) path, e.g. "\\server\share\clip.mov".
        /// </summary>
        public static bool IsPathUnc(this string path)
        {
            return !string.IsNullOrEmpty(path) && Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.IsUnc;
        }

        /// <summary>
        /// True when the path is the root of its volume (e.g. "E:\" or "/"; off Windows also a mount
        /// point such as "/media/card").
        /// </summary>
        public static bool IsDiskRoot(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (!OperatingSystem.IsWindows() && DriveInfo.GetDrives().Any(drive => drive.Name == Path.TrimEndingDirectorySeparator(path)))
            {
                return true;
            }

            var root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root) && string.Equals(
                path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The path as a file URI, e.g. "file:///D:/Card/A001.mov".
        /// </summary>
        public static string ConvertToFileUriString(string path)
        {
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }

        /// <summary>
        /// Deletes what a folder holds, and the folder itself when asked; a missing folder is left
        /// as it is.
        /// </summary>
        public static void ClearFolder(string path, bool deleteFolder)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            if (deleteFolder)
            {
                Directory.Delete(path, true);
                return;
            }

            foreach (var file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }

            foreach (var directory in Directory.GetDirectories(path))
            {
                Directory.Delete(directory, true);
            }
        }

        public static bool CreateFolderIfNotExists(string path)
        {
            if (Directory.Exists(path))
            {
                return true;
            }

            Directory.CreateDirectory(path);
            return true;
        }

        /// <summary>
        /// Lists the files of one folder. Files whose information can not be read are returned in
        /// invalidFiles; a folder that can not be listed returns false with the reason.
        /// </summary>
        public static bool GetFilesFromDirectory(string directory, out string[] files, out string[] invalidFiles, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            var validFiles = new List<string>();
            var failedFiles = new List<string>();
            errorMessage = string.Empty;

            try
            {
                foreach (var file in Directory.EnumerateFiles(directory, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern))
                {
                    try
                    {
                        File.GetAttributes(file);
                        validFiles.Add(file);
                    }
                    catch (Exception)
                    {
                        failedFiles.Add(file);
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                files = validFiles.ToArray();
                invalidFiles = failedFiles.ToArray();
                return false;
            }

            if (sortItems)
            {
                validFiles.Sort(StringComparer.OrdinalIgnoreCase);
            }

            files = validFiles.ToArray();
            invalidFiles = failedFiles.ToArray();
            return true;
        }

        /// <summary>
        /// Lists the sub folders of one folder, the same way as <see cref="GetFilesFromDirectory"/>.
        /// </summary>
        public static bool GetDirectoriesFromDirectory(string directory, ref string[] directories, ref string[] invalidDirectories, ref string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            var validDirectories = new List<string>();
            var failedDirectories = new List<string>();

            try
            {
                foreach (var subDirectory in Directory.EnumerateDirectories(directory, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern))
                {
                    try
                    {
                        File.GetAttributes(subDirectory);
                        validDirectories.Add(subDirectory);
                    }
                    catch (Exception)
                    {
                        failedDirectories.Add(subDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                directories = validDirectories.ToArray();
                invalidDirectories = failedDirectories.ToArray();
                return false;
            }

            if (sortItems)
            {
                validDirectories.Sort(StringComparer.OrdinalIgnoreCase);
            }

            directories = validDirectories.ToArray();
            invalidDirectories = failedDirectories.ToArray();
            return true;
        }

        /// <summary>
        /// The deepest folder that holds all the paths; a single path gives its own folder.
        /// </summary>
        public static string GetCommonPath(string[] paths)
        {
            if (paths == null || paths.Length == 0)
            {
                return string.Empty;
            }

            if (paths.Length == 1)
            {
                return IsFolder(paths[0]) ? paths[0] : Path.GetDirectoryName(paths[0]);
            }

            var separator = Path.DirectorySeparatorChar;
            var splitPaths = paths.Select(path => Path.GetDirectoryName(path.TrimEnd(separator)).Split(separator)).ToList();
            var commonParts = new List<string>();
            for (int i = 0; i < splitPaths.Min(parts => parts.Length); i++)
            {
                var part = splitPaths[0][i];
                if (!splitPaths.All(parts => string.Equals(parts[i], part, StringComparison.OrdinalIgnoreCase)))
                {
                    break;
                }
                commonParts.Add(part);
            }

            var commonPath = string.Join(separator, commonParts);
            return commonPath == string.Empty && paths[0].StartsWith(separator) ? separator.ToString() : commonPath;
        }

        public static int GetItemCountFromPath(string path, string searchPattern = null)
        {
            var pattern = string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern;
            return Directory.EnumerateFileSystemEntries(path, pattern).Count();
        }

        /// <summary>
        /// Adds the size of every file under the folder to size and returns the total.
        /// </summary>
        public static long IndexFolderSize(string path, long size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var file in Directory.EnumerateFiles(path))
            {
                size += new FileInfo(file).Length;
            }

            foreach (var directory in Directory.EnumerateDirectories(path))
            {
                size = IndexFolderSize(directory, size, cancellationToken);
            }

            return size;
        }

        public static bool ContainsFiles(string[] paths)
        {
            return ContainsFiles(paths, out _);
        }

        /// <summary>
        /// Counts the given files plus the files directly inside the given folders.
        /// </summary>
        public static bool ContainsFiles(string[] paths, out int fileCount)
        {
            fileCount = 0;
            foreach (var path in paths ?? new string[0])
            {
                if (IsFile(path))
                {
                    fileCount++;
                }
                else if (IsFolder(path))
                {
                    fileCount += Directory.EnumerateFiles(path).Count();
                }
            }

            return fileCount > 0;
        }

        public static bool ContainsFolders(string[] paths)
        {
            return ContainsFolders(paths, out _);
        }

        /// <summary>
        /// Counts the folders directly inside the given folders.
        /// </summary>
        public static bool ContainsFolders(string[] paths, out int folderCount)
        {
            folderCount = 0;
            foreach (var path in paths ?? new string[0])
            {
                if (IsFolder(path))
                {
                    folderCount += Directory.EnumerateDirectories(path).Count();
                }
            }

            return folderCount > 0;
        }

        /// <summary>
        /// True when the path, the storage name or the volume name matches one of the
        /// ';'-separated wildcard patterns (* and ?), ignoring case.
        /// </summary>
        public static bool MatchesSearchPattern(this string path, string name, string volumeName, string searchPatterns)
        {
            if (string.IsNullOrEmpty(searchPatterns))
            {
                return false;
            }

            foreach (var pattern in searchPatterns.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                if (new[] { path, name, volumeName }.Any(value => value != null && regex.IsMatch(value)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the file with the program the system has for it.
        /// </summary>
        public static void ShowFileInWindowsDefaultApplication(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not open {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the items selected in the file browser.
        /// </summary>
        public static void ShowItemsInNativeFileBrowser(string[] paths)
        {
            foreach (var path in paths)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.Error($"Could not show {path}: {ex.Message}");
                }
            }
        }
    }
}
