/*
 * Supplies the settings tabs' shared Pro prompt. ProIconClick wraps OpenProDialog in a command,
 * and OpenProDialog chooses the buy dialog or the upgrade dialog by IsOneGBMode. Both dialogs show
 * the same title and text through AlertDialog, owned by SettingWindow, with an OK button, a
 * learn-more button and a third button that opens a store page in the default browser.
 * SettingWindow is a plain field that a derived tab sets, as ReportingSettingsViewModel does in
 * its constructor; the prompt uses whatever window it holds when it opens.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using OffShoot.Dialogs;
using FenleNex.Win.SharedDependencies.LicenseController.License;
using FenleNex.Win.SharedDependencies.Utilities.Browser;

namespace OffShoot.Settings
{
    /// <summary>
    /// The Pro prompt of the settings tabs (WPF: its alerts need the owner window).
    /// </summary>
    public partial class SettingsTabBaseViewModel
    {
        private Window _settingWindow;
        private ICommand _proIconClick;

        public ICommand ProIconClick
        {
            // The command is built on the first read and then kept. Assigning null through the
            // setter makes the next read build a new one.
            get => _proIconClick ??= new RelayCommand(OpenProDialog);
            set => _proIconClick = value;
        }

        /// <summary>
        /// The setter raises no property change, so bindings to this property are not told when the
        /// window changes.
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
        /// Users without a trial or licence are offered a purchase. Everyone else gets the upgrade prompt, whose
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
            // These actions run only when their buttons are pressed, not when the dialog opens.
            Action learnMore = () =>
            {
                BrowserHelper.OpenInDefaultBrowser("https://www.vendor.example/app/pro");
            };

            Action upgradePro = () =>
            {
                // The product key is read when the button is pressed, so the store link carries
                // the licence as it is at that moment.
                BrowserHelper.OpenInDefaultBrowser($"https://store.vendor.example/products/app/licenses/{LicenseController.Instance.LicenseInformation.ProductKey}");
            };

            // Each tuple holds the button text, a flag and the action to run. OK has no action,
            // and the flag is false only for learn more.
            var buttons = new[]
            {
                new Tuple<string, bool, Action>(Localization.Localized.AlertOk, true, null),
                new Tuple<string, bool, Action>(Localization.Localized.AlertLearnMore, false, learnMore),
                new Tuple<string, bool, Action>(Localization.Localized.AlertUpgradePro, true, upgradePro)
            };

            AlertDialog.Show(SettingWindow, Localization.Localized.AlertProTitle, Localization.Localized.AlertProInfo, buttons, null);
        }

        /// <summary>
        /// This differs from the upgrade prompt only in its third button, whose text and store page
        /// do not depend on the current licence.
        /// </summary>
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
                new Tuple<string, bool, Action>(Localization.Localized.AlertOk, true, null),
                new Tuple<string, bool, Action>(Localization.Localized.AlertLearnMore, false, learnMore),
                new Tuple<string, bool, Action>(Localization.Localized.AlertBuyPro, true, buyPro)
            };

            AlertDialog.Show(SettingWindow, Localization.Localized.AlertProTitle, Localization.Localized.AlertProInfo, buttons, null);
        }
    }
}
