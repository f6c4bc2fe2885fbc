/*
 * Backs the transfers settings tab. It exposes queuing, checkpoint verification, MHL, legacy
 * checksum, sidecar, logging and move options, and each one reads and writes SettingProvider on
 * every access. Most setters first compare with the stored value, then save it and raise
 * PropertyChanged, also notifying properties that are computed from it. The three radio flags
 * Basic, Moderate and Extensive are held only in memory. SetcheckpointMode derives them from the
 * stored Checkpoint and CheckpointMode, and the constructor calls it once to sync them. The MHL
 * index and ASC MHL availability depend on checkpoint being on in ARCHIVE mode and on
 * AllowProOption.
 */
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;

namespace OffShoot.Settings.Transfers
{

    public class TransfersSettingsViewModel : SettingsTabBaseViewModel
    {
        public ICommand SearchPatternESC { get; set; }
        public ICommand SearchPatternENTER { get; set; }

        // Bindable start

        public ICommand VerificationRadioButtonCommand { get; set; }
        public ICommand CheckpointLearnClick { get; set; }
        public ICommand CheckpointBasicMouseDown { get; set; }
        public ICommand CheckpointSubstantialMouseDown { get; set; }
        public ICommand CheckpointExtensiveMouseDown { get; set; }


        public TransfersSettingsViewModel() : base()
        {

            // ESC and ENTER both go through the search pattern properties, which read and write a
            // single stored setting.
            SearchPatternESC = new CommunityToolkit.Mvvm.Input.RelayCommand(ResetSearchPattern);
            SearchPatternENTER = new CommunityToolkit.Mvvm.Input.RelayCommand(UpdateSearchPattern);
            VerificationRadioButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(ChangeVerification);
            CheckpointLearnClick = new CommunityToolkit.Mvvm.Input.RelayCommand(OpenLearnMoreCheckpoint);

            // The Basic button passes ARCHIVE only to fill the parameter; with checkpoint off,
            // SetcheckpointMode never reads the mode, so the stored mode is left as it was.
            CheckpointBasicMouseDown = new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetcheckpointMode(false, CheckpointMode.ARCHIVE));
            CheckpointSubstantialMouseDown = new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetcheckpointMode(true, CheckpointMode.BACKUP));
            // Extensive maps to ARCHIVE (source and destination verified), the same pairing as
            // ChangeVerification and AscMhlTypeEnabled; changing it in one place alone would split
            // the radio buttons from the MHL rules.
            CheckpointExtensiveMouseDown = new CommunityToolkit.Mvvm.Input.RelayCommand(() => SetcheckpointMode(true, CheckpointMode.ARCHIVE));

            // Enum.GetValues returns the values in ascending numeric order, which becomes the
            // order of the choice lists.
            TransfersQueuingTypes = Enum.GetValues(typeof(QueuingType));
            VerificationModes = Enum.GetValues(typeof(VerificationMode));

            // Writes the stored values back to themselves, so the equality checks skip any save;
            // the only effect is to set the in-memory Checked flags so they match storage.
            SetcheckpointMode(Checkpoint, CheckpointMode);
        }

        /// <summary>
        /// Both array properties are filled once in the constructor and raise no PropertyChanged.
        /// </summary>
        private System.Array _verificationModes;
        public System.Array VerificationModes
        {
            get => _verificationModes;
            set => _verificationModes = value;
        }

        private System.Array _transfersQueuingTypes;
        public System.Array TransfersQueuingTypes
        {
            get => _transfersQueuingTypes;
            set => _transfersQueuingTypes = value;
        }

        public QueuingType SelectedQueuingType
        {
            get { return SettingProvider.Instance.GetValue<QueuingType>("Queuing"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<QueuingType>("Queuing"))
                {
                    SettingProvider.Instance.SetValue("Queuing", value);

                    OnPropertyChanged("SelectedQueuingType");
                    // QueuingTypeDescription is computed from this value, so it is notified as
                    // well, and the description text changes together with the selection.
                    OnPropertyChanged("QueuingTypeDescription");
                }
            }
        }

        public string QueuingTypeDescription
        {
            get
            {
                // Each known QueuingType maps to a localized text. An undefined value fails the
                // assert in debug builds and otherwise shows the literal Unknown.
                switch (SelectedQueuingType)
                {
                    case QueuingType.ALLSOURCES:
                        return Localization.Localized.SettingsQueuingDescriptionAllSources;
                    case QueuingType.SINGLESOURCE:
                        return Localization.Localized.SettingsQueuingDescriptionSingleSource;
                    case QueuingType.SINGLEDESTINATION:
                        return Localization.Localized.SettingsQueuingDescriptionSingleDestination;
                    case QueuingType.SINGLETRANSFER:
                        return Localization.Localized.SettingsQueuingDescriptionSingleTransfer;
                    default:
                        Debug.Assert(false);
                        return "Unknown";
                }
            }
        }

        public bool Checkpoint
        {
            get { return SettingProvider.Instance.GetValue<bool>("CheckpointEnabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("CheckpointEnabled"))
                {
                    SettingProvider.Instance.SetValue("CheckpointEnabled", value);
                    OnPropertyChanged("Checkpoint");
                    // SelectedMHLTypeIndex, AscMhlTypeEnabled and AscMhlTypeEnabledContent all
                    // read Checkpoint, so bindings to them are refreshed here.
                    OnPropertyChanged("SelectedMHLTypeIndex");
                    OnPropertyChanged("AscMhlTypeEnabled");
                    OnPropertyChanged("AscMhlTypeEnabledContent");
                }
            }
        }

        public CheckpointMode CheckpointMode
        {
            get { return SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<CheckpointMode>("CheckpointMode"))
                {
                    SettingProvider.Instance.SetValue("CheckpointMode", value);
                    OnPropertyChanged("CheckpointMode");
                    // These are the same dependants as for Checkpoint, because the MHL index and
                    // ASC availability also test the mode.
                    OnPropertyChanged("SelectedMHLTypeIndex");
                    OnPropertyChanged("AscMhlTypeEnabled");
                    OnPropertyChanged("AscMhlTypeEnabledContent");
                }
            }
        }
      

        public bool CheckpointAutoEnabled
        {
            get { return SettingProvider.Instance.GetValue<bool>("CheckpointAutoEnabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("CheckpointAutoEnabled"))
                {
                    SettingProvider.Instance.SetValue("CheckpointAutoEnabled", value);
                    OnPropertyChanged("CheckpointAutoEnabled");
                }
            }
        }
        /// <summary>
        /// Uses the same VerificationMode enum as the VerificationModes array built in the
        /// constructor.
        /// </summary>
        public VerificationMode SelectedCheckpointAutoEnabledMode
        {
            get { return SettingProvider.Instance.GetValue<VerificationMode>("CheckpointAutoEnabledMode"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<VerificationMode>("CheckpointAutoEnabledMode"))
                {
                    SettingProvider.Instance.SetValue("CheckpointAutoEnabledMode", value);

                    OnPropertyChanged("SelectedCheckpointAutoEnabledMode");
                }
            }
        }

        /// <summary>
        /// Assigns the stored pattern back through CheckpointAutoEnableSourceNames. Storage is
        /// unchanged, but that setter always raises PropertyChanged, so the bound field rereads the
        /// stored text and drops unsaved edits.
        /// </summary>
        public void ResetSearchPattern()
        {
            CheckpointAutoEnableSourceNames = CheckpointAutoEnabledSearchPattern;
        }

        /// <summary>
        /// Both sides read the same stored setting, so a save happens only if the value differs
        /// from what is stored.
        /// </summary>
        public void UpdateSearchPattern()
        {
            CheckpointAutoEnabledSearchPattern = CheckpointAutoEnableSourceNames;
        }

        /// <summary>
        /// The parameter is the radio button's label. Any string other than Extensive or
        /// Substantial, including null, is handled as Basic and turns checkpoint off without
        /// writing the mode.
        /// </summary>
        void ChangeVerification(string VerificationMode)
        {
            switch (VerificationMode)
            {
                case "Extensive":
                    SetcheckpointMode(true, CheckpointMode.ARCHIVE);
                    break;
                case "Substantial":
                    SetcheckpointMode(true, CheckpointMode.BACKUP);
                    break;
                case "Basic":
                    SetcheckpointMode(false);
                    break;
                default:
                    SetcheckpointMode(false);
                    break;
            }
        }

        /// <summary>
        /// Order matters: Checkpoint is written first because the branch reads it back from the
        /// settings. Exactly one of the three flags ends true; any mode other than ARCHIVE counts
        /// as Substantial.
        /// </summary>
        void SetcheckpointMode(bool checkPointEnabled, CheckpointMode mode = CheckpointMode.ARCHIVE)
        {
            Checkpoint = checkPointEnabled;

            if (Checkpoint)
            {
                CheckpointMode = mode;

                // Reading back the stored mode decides the flags; for example,
                // SetcheckpointMode(true, CheckpointMode.BACKUP) stores true and BACKUP and leaves
                // only ModerateChecked true.
                if (CheckpointMode == CheckpointMode.ARCHIVE)
                {
                    ExtensiveChecked = true;
                    ModerateChecked = false;
                    BasicChecked = false;
                }
                else
                {
                    ExtensiveChecked = false;
                    ModerateChecked = true;
                    BasicChecked = false;
                }
            }
            else
            {
                // Off always means Basic, and the stored CheckpointMode keeps whatever it held
                // before.
                ExtensiveChecked = false;
                ModerateChecked = false;
                BasicChecked = true;
            }
        }

        /// <summary>
        /// The three flags are in-memory only and not persisted. Their setters notify on every
        /// assignment, even when the value is unchanged, and only SetcheckpointMode coordinates
        /// them.
        /// </summary>
        private bool _extensiveChecked = false;
        public bool ExtensiveChecked
        {
            get { return _extensiveChecked; }
            set
            {
                _extensiveChecked = value;
                OnPropertyChanged("ExtensiveChecked");
            }
        }

        private bool _moderateChecked = false;
        public bool ModerateChecked
        {
            get { return _moderateChecked; }
            set
            {
                _moderateChecked = value;
                OnPropertyChanged("ModerateChecked");
            }
        }

        private bool _basicChecked = false;
        public bool BasicChecked
        {
            get { return _basicChecked; }
            set
            {
                _basicChecked = value;
                OnPropertyChanged("BasicChecked");
            }
        }

        /// <summary>
        /// Public face of the stored search pattern. Reads and writes go to the private setting
        /// property, and this setter notifies even when storage is left unchanged.
        /// </summary>
        public string CheckpointAutoEnableSourceNames
        {
            get { return CheckpointAutoEnabledSearchPattern; }
            set
            {
                CheckpointAutoEnabledSearchPattern = value;
                OnPropertyChanged("CheckpointAutoEnableSourceNames");
            }
        }

        /// <summary>
        /// Private, so only this class reaches it; the setter saves and notifies only when the text
        /// differs by value from the stored one.
        /// </summary>
        private string CheckpointAutoEnabledSearchPattern
        {
            get { return SettingProvider.Instance.GetValue<string>("CheckpointAutoEnabledSearchPattern"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<string>("CheckpointAutoEnabledSearchPattern"))
                {
                    SettingProvider.Instance.SetValue("CheckpointAutoEnabledSearchPattern", value);
                    OnPropertyChanged("CheckpointAutoEnabledSearchPattern");
                }
            }
        }

        public bool Logging
        {
            get { return SettingProvider.Instance.GetValue<bool>("LogEnabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("LogEnabled"))
                {
                    SettingProvider.Instance.SetValue("LogEnabled", value);
                    OnPropertyChanged("Logging");
                }
            }
        }

        /// <summary>
        /// SelectedMHLTypeIndex writes this through an int cast, so the enum's numeric values
        /// double as list positions.
        /// </summary>
        public MHLType MHLType
        {
            get { return SettingProvider.Instance.GetValue<MHLType>("MHL"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<MHLType>("MHL"))
                {
                    SettingProvider.Instance.SetValue("MHL", value);
                    OnPropertyChanged("MHLType");
                }
            }
        }

        // Asc MHL only supported if checkpoint enabled and mode is extensive anbd if Pro license is actived
        public bool AscMhlTypeEnabled
        {
            // ARCHIVE here means the Extensive level, as mapped by the checkpoint commands.
            get { return Checkpoint && CheckpointMode == CheckpointMode.ARCHIVE && AllowProOption; }
        }

        public bool ProLogoEnabled
        {
            // True without Pro, or with Pro only when Checkpoint is on at the Extensive (ARCHIVE)
            // level.
            get { return !AllowProOption || (AllowProOption && Checkpoint && CheckpointMode == CheckpointMode.ARCHIVE); }
        }
        public String AscMhlTypeEnabledContent
        {
            get
            {
                // The enabled text shows when ASC MHL is available or when AllowProOption is
                // false. The disabled text appears only when AllowProOption is true and checkpoint
                // is not on at ARCHIVE.
                return AscMhlTypeEnabled || !AllowProOption ? Localization.Localized.MHLTypeASCEnabled : Localization.Localized.MHLTypeASCDisabled;
            }
        }
        /// <summary>
        /// Reads as 0 unless checkpoint is on at the Extensive (ARCHIVE) level; otherwise it is
        /// the MHLType cast to int, so the list order must follow the enum values.
        /// </summary>
        public int SelectedMHLTypeIndex
        {
            get
            {
                // Example: with checkpoint on, mode BACKUP and a stored MHLType of value 2, this
                // reads 0. Switching to ARCHIVE makes it read 2 again, because the stored MHLType
                // is never reset.
                if (!Checkpoint || CheckpointMode == CheckpointMode.BACKUP)
                    return 0;

                return (int)this.MHLType;
            }
            set
            {
                // In the checkpoint-off or BACKUP cases the chosen index is dropped. The
                // notification still fires, so the bound list rereads the getter and returns to 0.
                if (Checkpoint && CheckpointMode == CheckpointMode.ARCHIVE)
                    this.MHLType = (MHLType)value;

                this.OnPropertyChanged("SelectedMHLTypeIndex");
            }
        }

        public bool LegacyChecksumsEnabled
        {
            get { return SettingProvider.Instance.GetValue<bool>("HashingLegacyEnabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("HashingLegacyEnabled"))
                {
                    SettingProvider.Instance.SetValue("HashingLegacyEnabled", value);
                    OnPropertyChanged("LegacyChecksumsEnabled");
                }
            }
        }

        public List<LegacychecksumType> LegacyChecksumTypes
        {
            get
            {
                // Rebuilt on each read as a new list of the enum's values in numeric order.
                return Enum.GetValues(typeof(LegacychecksumType)).Cast<LegacychecksumType>().ToList<LegacychecksumType>();
            }
        }

        public LegacychecksumType LegacyChecksumType
        {
            get { return SettingProvider.Instance.GetValue<LegacychecksumType>("HashingLegacyType"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<LegacychecksumType>("HashingLegacyType"))
                {
                    SettingProvider.Instance.SetValue("HashingLegacyType", value);
                    OnPropertyChanged("LegacyChecksumType");
                }
            }
        }

        public bool MHLSidecars
        {
            get { return SettingProvider.Instance.GetValue<bool>("SidecarMHL"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("SidecarMHL"))
                {
                    SettingProvider.Instance.SetValue("SidecarMHL", value);
                    OnPropertyChanged("MHLSidecars");
                }
            }
        }

        public bool MoveEnabled
        {
            get { return SettingProvider.Instance.GetValue<bool>("MoveEnabled"); }
            set
            {
                if (value != SettingProvider.Instance.GetValue<bool>("MoveEnabled"))
                {
                    SettingProvider.Instance.SetValue("MoveEnabled", value);
                    OnPropertyChanged("MoveEnabled");
                }
            }
        }

        private void OpenLearnMoreCheckpoint()
        {
            // Run by the CheckpointLearnClick command; it opens the verification documentation
            // page in the default browser.
            BrowserHelper.OpenInDefaultBrowser(@"https://docs.example/app/offshoot/docs/verification");
        }
    }
}
