using System.ComponentModel;
using System.Runtime.CompilerServices;
using OffShootSettings;

namespace OffShoot.Settings
{
    /// <summary>
    /// Base for the settings tabs. It supplies change notification and the Pro license checks; the Pro prompt
    /// behind ProIconClick is in SettingsTabBaseViewModel.ProDialog.cs.
    /// </summary>
    public partial class SettingsTabBaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// These are computed on every read and raise no PropertyChanged, so a binding keeps its
        /// first value until it is re-read.
        /// </summary>
        public bool IsProLicence => SettingProvider.Instance.IsProLicence;
        public bool IsOneGBMode => SettingProvider.Instance.IsOneGBMode;
        /// <summary>
        /// Pro options are allowed with a Pro license or in the trial.
        /// </summary>
        public bool AllowProOption => SettingProvider.Instance.AllowProOption;
    }
}
