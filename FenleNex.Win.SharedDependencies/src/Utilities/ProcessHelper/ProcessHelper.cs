using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.ProcessHelper
{
    public static class ProcessHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts a program, or opens a file or link (e.g. "foolcat://…") with the program the system
        /// has for it.
        /// </summary>
        public static Process StartProcess(string fileName, string arguments = null)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not start {fileName}: {exception.Message}");
                return null;
            }
        }
    }
}
