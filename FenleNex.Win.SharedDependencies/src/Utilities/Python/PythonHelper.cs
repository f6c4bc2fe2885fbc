using System.Diagnostics;

namespace FenleNex.Win.SharedDependencies.Utilities.Python
{
    public static class PythonHelper
    {
        /// <summary>
        /// The Python launcher on Windows ("py"); elsewhere the python3 interpreter.
        /// </summary>
        private static string PythonExecutable => OperatingSystem.IsWindows() ? "py" : "python3";

        /// <summary>
        /// True when the Python launcher (python3 elsewhere) starts and answers its version, which running event
        /// scripts needs (Scripting settings tab).
        /// </summary>
        public static bool isPyLauncherInstalled()
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = PythonExecutable,
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    return process.WaitForExit(5000) && process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                // Not installed: the launcher cannot be started.
                return false;
            }
        }

        /// <summary>
        /// Runs the script with each argument passed in double quotes, waits for it to end and
        /// returns what it wrote to standard output. A non-zero exit code raises an exception carrying
        /// what the script wrote to standard error.
        /// </summary>
        public static string RunScript(string scriptPath, string[] arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = PythonExecutable,
                Arguments = $"\"{scriptPath}\" " + string.Join(" ", arguments.Select(argument => $"\"{argument}\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                var errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                string error = errorTask.Result;

                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Script {scriptPath} exited with code {process.ExitCode}: {error.Trim()}");
                }
                return output.Trim();
            }
        }
    }
}
