using System.Windows;
using System.Windows.Controls;
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FenleNex.Win.SharedDependencies.UIComponents
{
    /// <summary>
    /// Hosts a WebView2 for local pages (onboarding). The view stays hidden until its owner shows it, usually after
    /// the first navigation has completed. Links on the given URL protocols are left to the owner's
    /// NavigationStarting handler and never handed to another program.
    /// </summary>
    public class Browser : UserControl
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string[] _urlProtocols = Array.Empty<string>();

        public Browser()
        {
            WebView2 = new WebView2 { Visibility = Visibility.Hidden };
            Content = WebView2;
        }

        public WebView2 WebView2 { get; }

        /// <summary>
        /// Creates the WebView2 with its user data (cache) in cacheFolder; CoreWebView2 is ready when this ends.
        /// </summary>
        public async Task InitAsync(string cacheFolder, string[] urlProtocols)
        {
            _urlProtocols = urlProtocols ?? Array.Empty<string>();

            var environment = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
            await WebView2.EnsureCoreWebView2Async(environment);
            WebView2.CoreWebView2.LaunchingExternalUriScheme += CoreWebView2_LaunchingExternalUriScheme;
        }

        private void CoreWebView2_LaunchingExternalUriScheme(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
        {
            if (_urlProtocols.Any(protocol => e.Uri.StartsWith(protocol, StringComparison.InvariantCultureIgnoreCase)))
            {
                _logger.Debug($"Not handing {e.Uri} to another program");
                e.Cancel = true;
            }
        }
    }
}
