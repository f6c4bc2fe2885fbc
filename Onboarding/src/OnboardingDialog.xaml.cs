using System;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using OffShootSettings;

namespace Onboarding
{
    /// <summary>
    /// Interaction logic for OnboardingDialog.xaml
    /// </summary>
    public partial class OnboardingDialog : Window
    {
        private readonly string                                                  _url;
        private readonly string[]                                                _urlProtocols;
        /// <summary>
        /// The handlers are kept so UnsubscribeEvents can remove exactly the delegates that were
        /// attached.
        /// </summary>
        private readonly EventHandler<CoreWebView2SourceChangedEventArgs>        _sourceChanged;
        private readonly EventHandler<CoreWebView2NavigationStartingEventArgs>   _navigationStarting;
        private readonly EventHandler<CoreWebView2NavigationCompletedEventArgs>  _navigationCompleted;

        /// <summary>
        /// Initializes a new <see cref="OnboardingDialog"/> window.
        /// </summary>
        /// <param name="url">
        /// The URL to navigate to.
        /// </param>
        /// <param name="urlProtocols">
        /// Allowed URI Protocols.
        /// </param>
        /// <param name="sourceChanged">Event handler for browser source changed events.</param>
        /// <param name="navigationStarting">Event handler for navigation starting events.</param>
        /// <param name="navigationCompleted">Event handler for navigation completion events.</param>
        public OnboardingDialog(
            string                                                url,
            string[]                                              urlProtocols,
            EventHandler<CoreWebView2SourceChangedEventArgs>       sourceChanged,
            EventHandler<CoreWebView2NavigationStartingEventArgs>  navigationStarting,
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationCompleted
        )
        {
            _url               = url;
            _urlProtocols      = urlProtocols;
            _sourceChanged     = sourceChanged;
            _navigationStarting = navigationStarting;
            _navigationCompleted= navigationCompleted;

            InitializeComponent();
        }

        /// <summary>
        /// Handles setting up the <see cref="Browser"/> after the window has loaded.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // async void is used because this is an event handler. The window is already showing
            // while the browser initializes, and any exception from BrowserInit surfaces on the
            // dispatcher.
            await BrowserInit();
        }

        /// <summary>
        /// Unsubscribe this dialog's WebView event handlers.
        /// </summary>
        public void UnsubscribeEvents()
        {
            // Removes the same delegate instances that BrowserInit added. If called before
            // Window_Loaded has finished initializing the browser, CoreWebView2 may not exist yet.
            Browser.WebView2.CoreWebView2.SourceChanged   -= _sourceChanged;
            Browser.WebView2.CoreWebView2.NavigationStarting -= _navigationStarting;
            Browser.WebView2.CoreWebView2.NavigationCompleted -= _navigationCompleted;
        }

        /// <summary>
        /// Initializes the <see cref="Browser"/> and adds event handlers.
        /// </summary>
        private async System.Threading.Tasks.Task BrowserInit()
        {
            // The browser is given its own onboarding cache folder and the list of allowed link
            // schemes before any page is loaded.
            await Browser.InitAsync(
                SettingProvider.OnboardingWebviewCachePath,
                _urlProtocols);

            // CoreWebView2 is read only after InitAsync has been awaited; the handlers can attach
            // only once it is in place.
            Browser.WebView2.CoreWebView2.SourceChanged      += _sourceChanged;
            Browser.WebView2.CoreWebView2.NavigationStarting += _navigationStarting;
            Browser.WebView2.CoreWebView2.NavigationCompleted+= _navigationCompleted;

            // Navigation starts only after the handlers are attached, so the first SourceChanged,
            // NavigationStarting and NavigationCompleted events for this URL reach the caller.
            Browser.WebView2.CoreWebView2.Navigate(_url);
        }
    }
}
