using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Toolkit.Mvvm.Input;
using HedgeSettings;
using RalvaRel.Dialogs;
using LimeLM;
using Localization;
using Resources.Types;
using Utilities.Browser;

namespace RalvaRel.Settings
{
    /// <summary>
    /// Base for the settings tabs. It supplies change notification, Pro license checks and the Pro
    /// prompt behind ProIconClick.
    /// </summary>
    public class SettingsTabBaseViewModel : INotifyPropertyChanged
    {
        private Window _settingWindow;
        public ICommand ProIconClick { get; set; }
        public SettingsTabBaseViewModel()
        {
            ProIconClick = new RelayCommand(OpenProDialog);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// These are computed on every read and raise no PropertyChanged, so a binding keeps its
        /// first value until it is re-read.
        /// </summary>
        public bool IsProLicence => SettingProvider.Instance.LicenseType == LicenseType.Pro;
        public bool IsOneGBMode => SettingProvider.Instance.HedgeMode == HedgeMode.LimitedTier;
        /// <summary>
        /// Pro options are allowed with a Pro license or in LimitedTier mode.
        /// </summary>
        public bool AllowProOption => IsProLicence || IsOneGBMode;

        /// <summary>
        /// Passed as the owner window of the Pro alert dialogs.
        /// </summary>
        public Window SettingWindow
        {
            get
            {
                return _settingWindow;
            }
            set
            {
                _settingWindow = value;
            }
        }

        /// <summary>
        /// LimitedTier users are offered a purchase. Everyone else gets the upgrade prompt, whose
        /// store link carries the current product key.
        /// </summary>
        private void OpenProDialog()
        {
            if (IsOneGBMode)
            {
                OpenBuyProDialog();
            }
            else
            {
                OpenUpgradeProDialog();
            }
        }

        public void OpenUpgradeProDialog()
        {
            Action learnMore = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/app/pro");
            };

            Action upgradePro = () =>
            {
                BrowserHelper.OpenInDefaultBrowser($"https://store.vendor.example/products/app/licenses/{LimeLMProvider.Instance.LicenseInformation.ProductKey}");
            };

            // Same captions, flags and order as in OpenBuyProDialog; only the last button and its
            // link differ. OK has no action.
            var buttons = new[]
            {
                new Tuple<string, bool, Action>(Hedge.AlertOk, true, null),
                new Tuple<string, bool, Action>(Hedge.AlertLearnMore, false, learnMore),
                new Tuple<string, bool, Action>(Hedge.AlertUpgradePro, true, upgradePro)
            };

            AlertDialog.Show(SettingWindow, Hedge.AlertProTitle, Hedge.AlertProInfo, buttons, null);
        }

        public void OpenBuyProDialog()
        {
            Action learnMore = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/app/pro");
            };

            Action buyPro = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/store/app-pro");
            };

            var buttons = new[]
            {
                new Tuple<string, bool, Action>(Hedge.AlertOk, true, null),
                new Tuple<string, bool, Action>(Hedge.AlertLearnMore, false, learnMore),
                new Tuple<string, bool, Action>(Hedge.AlertBuyPro, true, buyPro)
            };

            AlertDialog.Show(SettingWindow, Hedge.AlertProTitle, Hedge.AlertProInfo, buttons, null);
        }
    }
}
