using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ExecutionLogging;
using OffShoot.Dialogs;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;

namespace OffShoot.Settings.Reporting
{
    /// <summary>
    /// Reporting page: the logo, title and note that reports-cli puts on every report (ReportHelper reads them
    /// back). The logo is copied into the application data folder and the setting holds its file name there.
    /// </summary>
    public class ReportingSettingsViewModel : SettingsTabBaseViewModel
    {
        private const string ReportLogoName = "ReportLogo";

        public ICommand ShowTransferLogsClick { get; set; }
        public ICommand LearnMoreClick { get; set; }

        public ReportingSettingsViewModel(Window settingsWindow) : base()
        {
            ShowTransferLogsClick = new CommunityToolkit.Mvvm.Input.RelayCommand(ShowTransferLogs);
            LearnMoreClick = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenReportingDocs);

            SettingWindow = settingsWindow;
        }

        /// <summary>
        /// The full path of the stored logo, or null when none is set or its file is gone.
        /// </summary>
        public string LogoPath
        {
            get
            {
                string logoName = SettingProvider.Instance.GetValue<string>("ReportingLogo");
                if (string.IsNullOrWhiteSpace(logoName))
                    return null;

                string logoPath = Path.Combine(SettingProvider.OffShootApplicationDataFolder, logoName);
                return File.Exists(logoPath) ? logoPath : null;
            }
        }

        public string Title
        {
            get { return SettingProvider.Instance.GetValue<string>("ReportingTitle"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("ReportingTitle"))
                {
                    SettingProvider.Instance.SetValue("ReportingTitle", value ?? string.Empty);
                    OnPropertyChanged("Title");
                }
            }
        }

        public string Note
        {
            get { return SettingProvider.Instance.GetValue<string>("ReportingNote"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("ReportingNote"))
                {
                    SettingProvider.Instance.SetValue("ReportingNote", value ?? string.Empty);
                    OnPropertyChanged("Note");
                }
            }
        }

        /// <summary>
        /// Picks an image and copies it over the stored logo; a cancelled picker changes nothing.
        /// </summary>
        public void AddReportLogo()
        {
            string[] images = WpfDialogs.SelectItemsDialog(false, Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false,
                SettingWindow?.Dispatcher ?? Dispatcher.CurrentDispatcher);
            if (images.Length == 0)
                return;

            RemoveReportLogo();

            string logoName = ReportLogoName + Path.GetExtension(images[0]);
            FileFolderHelper.CreateFolderIfNotExists(SettingProvider.OffShootApplicationDataFolder);
            File.Copy(images[0], Path.Combine(SettingProvider.OffShootApplicationDataFolder, logoName), true);
            SettingProvider.Instance.SetValue("ReportingLogo", logoName);
            OnPropertyChanged("LogoPath");
        }

        /// <summary>
        /// Deletes the stored logo file and setting.
        /// </summary>
        public void RemoveReportLogo()
        {
            string logoPath = LogoPath;
            if (logoPath != null)
                File.Delete(logoPath);

            SettingProvider.Instance.DeleteValue("ReportingLogo");
            OnPropertyChanged("LogoPath");
        }

        private void ShowTransferLogs()
        {
            FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.TransferLogFolder);
            ProcessHelper.StartProcess("Explorer.exe", ExecutionLog.TransferLogFolder);
        }

        private void OpenReportingDocs()
        {
            BrowserHelper.OpenInDefaultBrowser(@"https://docs.example/app/offshoot/docs/reports");
        }
    }
}
