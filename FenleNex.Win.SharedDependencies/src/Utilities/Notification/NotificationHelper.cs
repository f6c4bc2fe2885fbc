/*
 * Shows a short-lived notification as a borderless, topmost WPF window built in code.
 * SendNotification only logs and queues ShowNotification on the application's dispatcher, so the
 * caller never waits. ShowNotification lays out the logo and texts, places the window once it has
 * been measured, and closes it on a left click or when its own timer fires. Each call gets its own
 * window and timer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using log4net;
using OffShootSettings.utilities;

namespace FenleNex.Win.SharedDependencies.Utilities.Notification
{
    /// <summary>
    /// Desktop notifications ("Drive done", transfer finished). The Windows toast API needs a Windows SDK target
    /// this build does not have, so the notification is a small toast-like window in the bottom right corner of
    /// the work area that closes itself after a few seconds or on a click. Without a running WPF application
    /// (service, tests) nothing is shown.
    /// </summary>
    public static class NotificationHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Counted from Show; a click can close the window sooner.
        /// </summary>
        private static readonly TimeSpan _displayTime = TimeSpan.FromSeconds(7);

        public static void SendNotification(OSVersion osVersion, string applicationName, string title, string text, Uri logo)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                _logger.Info($"No notification window without an application: {title} - {text}");
                return;
            }

            _logger.Debug($"Notification on {osVersion}: {title} - {text}");
            // BeginInvoke returns at once; osVersion is used only in the log line above.
            dispatcher.BeginInvoke(new Action(() => ShowNotification(applicationName, title, text, logo)));
        }

        private static void ShowNotification(string applicationName, string title, string text, Uri logo)
        {
            var content = new StackPanel { Margin = new Thickness(12) };
            content.Children.Add(new TextBlock { Text = applicationName, Foreground = Brushes.Gray });
            content.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

            var row = new DockPanel();
            // A local logo is used only when its file exists, so a missing one just leaves the
            // image out.
            if (logo != null && (!logo.IsFile || File.Exists(logo.LocalPath)))
            {
                var image = new Image { Source = new BitmapImage(logo), Width = 48, Height = 48, Margin = new Thickness(12, 12, 0, 12) };
                // Docked left before the text panel, which as the last child fills the rest of the
                // width.
                DockPanel.SetDock(image, Dock.Left);
                row.Children.Add(image);
            }
            row.Children.Add(content);

            // ShowActivated false and no taskbar entry leave focus where it was, while Topmost
            // keeps the window above other windows.
            var notification = new Window
            {
                Content = row,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                Background = SystemColors.WindowBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1)
            };

            // Actual sizes exist only after layout, hence Loaded; a work area ending at 1920×1040
            // with a 360×120 window gives Left 1548, Top 908.
            notification.Loaded += (sender, e) =>
            {
                notification.Left = SystemParameters.WorkArea.Right - notification.ActualWidth - 12;
                notification.Top = SystemParameters.WorkArea.Bottom - notification.ActualHeight - 12;
            };
            notification.MouseLeftButtonUp += (sender, e) => notification.Close();

            var timer = new DispatcherTimer { Interval = _displayTime };
            // Stopping in Tick makes the timer fire only once.
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                notification.Close();
            };

            // Shown before the timer starts, so the display time counts from here.
            notification.Show();
            timer.Start();
        }
    }
}
