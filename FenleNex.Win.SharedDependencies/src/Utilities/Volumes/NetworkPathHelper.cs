using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Volumes
{
    public static class NetworkPathHelper
    {
        /// <summary>
        /// The UNC path a mapped network drive points at (e.g. "\\server\media"), as the "net use"
        /// command lists it; the path itself when it is not found there.
        /// </summary>
        public static string GetNetworkPath(string rootPath)
        {
            var drive = rootPath.TrimEnd(Path.DirectorySeparatorChar);
            try
            {
                var output = Run("net", "use");
                foreach (var line in output.Split('\n'))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var index = Array.FindIndex(parts, part => part.Equals(drive, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0 && index + 1 < parts.Length)
                    {
                        return parts[index + 1];
                    }
                }
            }
            catch (Exception)
            {
                // no net command here
            }

            return rootPath;
        }

        /// <summary>
        /// Disconnects the mapped network drive ("net use X: /delete"); force also drops open files.
        /// </summary>
        public static bool DisconnectNetworkDrive(string rootPath, bool force = false)
        {
            try
            {
                Run("net", $"use {rootPath.TrimEnd(Path.DirectorySeparatorChar)} /delete{(force ? " /y" : string.Empty)}");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the network path to the drive letter ("net use X: \\server\share").
        /// </summary>
        public static bool MapNetworkDrive(string driveLetter, string networkPath)
        {
            try
            {
                Run("net", $"use {driveLetter.TrimEnd(Path.DirectorySeparatorChar)} \"{networkPath}\" /persistent:yes");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The first drive letter from D: to Z: that no volume uses ("X:"); null when all are taken.
        /// </summary>
        public static string GetFirstFreeDriveLetter()
        {
            var used = DriveInfo.GetDrives().Select(drive => drive.Name.TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()).ToHashSet();
            for (var letter = 'D'; letter <= 'Z'; letter++)
            {
                if (!used.Contains($"{letter}:"))
                {
                    return $"{letter}:";
                }
            }

            return null;
        }

        private static string Run(string fileName, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
