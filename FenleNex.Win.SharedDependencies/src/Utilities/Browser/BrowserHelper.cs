/*
 * Opens a URL through the shell's default handler; a failure is logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.Browser
{
    public static class BrowserHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void OpenInDefaultBrowser(string url)
        {
            try
            {
                // Shell execution lets the system choose the handler for the URL.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                _logger.Error($"Could not open {url}: {exception.Message}");
            }
        }
    }
}
