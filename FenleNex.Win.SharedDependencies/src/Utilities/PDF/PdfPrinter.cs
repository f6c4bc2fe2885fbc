using System.Windows;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FenleNex.Win.SharedDependencies.Utilities.PDF
{
    /// <summary>
    /// Prints an HTML file to PDF through WebView2 (Edge): the page is loaded in a hidden window and printed with
    /// PrintToPdfAsync. Runs on the UI thread; the WebView2 user data (cache) lives in the given folder.
    /// </summary>
    public static class PdfPrinter
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True when the PDF was written. A missing WebView2 runtime, a page that fails to load or a failed print
        /// gives false (and is logged).
        /// </summary>
        public static async Task<bool> Print(string htmlFile, string pdfFile, PdfPrintSettings settings, string cacheFolder)
        {
            var webView = new WebView2();
            var window = new Window
            {
                Content = webView,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                Left = -10000,
                Top = -10000
            };

            try
            {
                window.Show();

                var environment = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
                await webView.EnsureCoreWebView2Async(environment);

                var navigationCompleted = new TaskCompletionSource<bool>();
                webView.CoreWebView2.NavigationCompleted += (sender, args) => navigationCompleted.TrySetResult(args.IsSuccess);
                webView.CoreWebView2.Navigate(new Uri(Path.GetFullPath(htmlFile)).AbsoluteUri);

                if (!await navigationCompleted.Task)
                {
                    _logger.Error($"Could not load {htmlFile} for printing");
                    return false;
                }

                CoreWebView2PrintSettings printSettings = environment.CreatePrintSettings();
                printSettings.ShouldPrintBackgrounds = true;

                return await webView.CoreWebView2.PrintToPdfAsync(pdfFile, printSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Printing {htmlFile} to PDF failed: {ex.Message}");
                return false;
            }
            finally
            {
                webView.Dispose();
                window.Close();
            }
        }
    }
}
