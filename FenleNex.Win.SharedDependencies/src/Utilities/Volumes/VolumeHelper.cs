using System;
using System.Diagnostics;
using System.IO;

namespace FenleNex.Win.SharedDependencies.Utilities.Volumes
{
    public static class VolumeHelper
    {
        /// <summary>
        /// Ejects the volume through the system's eject command; false with the reason when it
        /// can not.
        /// </summary>
        public static bool EjectDrive(string rootPath, string fileSystem, ref string errorMessage)
        {
            try
            {
                var startInfo = OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("powershell", $"-NoProfile -Command \"(New-Object -comObject Shell.Application).Namespace(17).ParseName('{rootPath.TrimEnd(Path.DirectorySeparatorChar)}').InvokeVerb('Eject')\"")
                    : new ProcessStartInfo("eject", rootPath);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = true;

                using var process = Process.Start(startInfo);
                errorMessage = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception exception)
            {
                errorMessage = exception.Message;
                return false;
            }
        }
    }
}
