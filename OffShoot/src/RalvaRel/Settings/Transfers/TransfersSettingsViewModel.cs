/*
 * Exposes the transfer settings to a settings tab by reading and writing SettingProvider.Instance
 * directly. Each getter fetches a named setting, sometimes with a sub-key. Each setter writes only
 * when the new value differs from the stored one, then raises PropertyChanged. Apart from the
 * queuing type list and the search-pattern edit buffer, nothing is cached, so getters reflect the
 * stored setting. Some setters chain into others: turning checkpoints off or switching to Backup
 * mode resets the MHL type to 0, and these changes re-announce the ASC MHL availability
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using HedgeSettings;
using Localization;
using Microsoft.Toolkit.Mvvm.Input;
using Resources.Types;

namespace RalvaRel.Settings.Transfers
{
    public class TransfersSettingsViewModel : SettingsTabBaseViewModel
    {
        /// <summary>
        /// Filled once in the constructor with every QueuingType value, as the list of choices
        /// exposed by TransfersQueuingTypes.
        /// </summary>
        private Array _transfersQueuingTypes;

        public ICommand SpBackupMouseDown { get; set; }
        public ICommand SpArchiveMouseDown { get; set; }
        public ICommand SearchPatternESC { get; set; }
        public ICommand SearchPatternENTER { get; set; }

        public TransfersSettingsViewModel()
        {
            // RelayCommand wraps the parameterless methods. No CanExecute condition is given, so
            // these commands are always executable.
            SpBackupMouseDown = new RelayCommand(SetCheckPointModeBackup);
            SpArchiveMouseDown = new RelayCommand(SetCheckPointModeArchive);
            SearchPatternESC = new RelayCommand(ResetSearchPattern);
            SearchPatternENTER = new RelayCommand(UpdateSearchPattern);
            TransfersQueuingTypes = Enum.GetValues(typeof(QueuingType));
            SelectedMHLTypeIndex = (int)MHLType;
        }

        public string TestBinding => "Test";

        public Array TransfersQueuingTypes
        {
            get
            {
                return _transfersQueuingTypes;
            }
            set
            {
                _transfersQueuingTypes = value;
            }
        }

        public QueuingType SelectedQueuingType
        {
            get => SettingProvider.Instance.GetSetting("Queuing").GetValue<QueuingType>();
            set
            {
                // The comparison is against the stored value rather than a field, so re-selecting
                // the current type writes nothing and raises no events.
                if (value != SettingProvider.Instance.GetSetting("Queuing").GetValue<QueuingType>())
                {
                    SettingProvider.Instance.GetSetting("Queuing").SetValue(value);
                    OnPropertyChanged();
                    // QueuingTypeDescription is derived from SelectedQueuingType, so it has to be
                    // re-announced here or its text would go stale.
                    OnPropertyChanged(nameof(QueuingTypeDescription));
                }
            }
        }

        public string QueuingTypeDescription
        {
            get
            {
                // Any value outside the four listed types falls through to the unlocalized text
                // "Unknown".
                switch (SelectedQueuingType)
                {
                    case QueuingType.AllSources:
                        return Hedge.SettingsQueuingDescriptionAllSources;
                    case QueuingType.SingleSource:
                        return Hedge.SettingsQueuingDescriptionSingleSource;
                    case QueuingType.SingleDestination:
                        return Hedge.SettingsQueuingDescriptionSingleDestination;
                    case QueuingType.SingleTransfer:
                        return Hedge.SettingsQueuingDescriptionSingleTransfer;
                    default:
                        return "Unknown";
                }
            }
        }

        public CascadingType CascadingType
        {
            get => SettingProvider.Instance.GetSetting("Cascading").GetValue<CascadingType>();
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Cascading").GetValue<CascadingType>())
                {
                    SettingProvider.Instance.GetSetting("Cascading").SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        public bool Checkpoint
        {
            get => SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled");
            set
            {
                // Order matters here. The flag is stored first; turning it off then resets the MHL
                // index to 0, which writes MHLType. Finally the two ASC properties are
                // re-announced, because they read Checkpoint.
                if (value != SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("Enabled"))
                {
                    SettingProvider.Instance.GetSetting("Checkpoint").SetValue(value, "Enabled");
                    OnPropertyChanged();

                    if (!value)
                    {
                        SelectedMHLTypeIndex = 0;
                    }

                    OnPropertyChanged(nameof(AscMhlTypeEnabled));
                    OnPropertyChanged(nameof(AscMhlTypeEnabledContent));
                }
            }
        }

        public CheckpointMode CheckpointMode
        {
            get => SettingProvider.Instance.GetSetting("Checkpoint").GetValue<CheckpointMode>("Mode");
            set
            {
                // Switching to Backup resets the MHL index to 0. Only Archive mode, together with
                // checkpoints on and Pro options allowed, enables ASC MHL (see AscMhlTypeEnabled).
                if (value != SettingProvider.Instance.GetSetting("Checkpoint").GetValue<CheckpointMode>("Mode"))
                {
                    SettingProvider.Instance.GetSetting("Checkpoint").SetValue(value, "Mode");
                    OnPropertyChanged();

                    if (value == CheckpointMode.Backup)
                    {
                        SelectedMHLTypeIndex = 0;
                    }

                    OnPropertyChanged(nameof(AscMhlTypeEnabled));
                    OnPropertyChanged(nameof(AscMhlTypeEnabledContent));
                }
            }
        }

        public bool CheckpointAutoEnabled
        {
            get => SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("AutoEnabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Checkpoint").GetValue<bool>("AutoEnabled"))
                {
                    SettingProvider.Instance.GetSetting("Checkpoint").SetValue(value, "AutoEnabled");
                    OnPropertyChanged();
                }
            }
        }

        private void SetCheckPointModeBackup()
        {
            // The mode changes only while checkpoints are enabled; with them off, the gesture
            // leaves the stored mode alone.
            if (Checkpoint)
            {
                CheckpointMode = CheckpointMode.Backup;
            }

            OnPropertyChanged();
        }

        private void SetCheckPointModeArchive()
        {
            if (Checkpoint)
            {
                CheckpointMode = CheckpointMode.Archive;
            }

            OnPropertyChanged();
        }

        /// <summary>
        /// Escape command: copies the stored pattern back into the edit buffer, discarding text
        /// typed since the last commit.
        /// </summary>
        public void ResetSearchPattern()
        {
            CheckpointAutoEnableSourceNames = CheckpointAutoEnabledSearchPattern;
        }

        /// <summary>
        /// Enter command: writes the buffer to the Checkpoint setting's AutoEnabledSearchPattern
        /// sub-key, but only if the text differs from what is stored.
        /// </summary>
        public void UpdateSearchPattern()
        {
            CheckpointAutoEnabledSearchPattern = CheckpointAutoEnableSourceNames;
        }

        /// <summary>
        /// Edit buffer for the search pattern. It is saved only when UpdateSearchPattern runs, and
        /// it raises no change notification of its own.
        /// </summary>
        public string CheckpointAutoEnableSourceNames { get; set; }

        /// <summary>
        /// Private, so the two commands are the only path that moves the pattern into or out of
        /// settings.
        /// </summary>
        private string CheckpointAutoEnabledSearchPattern
        {
            get => SettingProvider.Instance.GetSetting("Checkpoint").GetValue<string>("AutoEnabledSearchPattern");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Checkpoint").GetValue<string>("AutoEnabledSearchPattern"))
                {
                    SettingProvider.Instance.GetSetting("Checkpoint").SetValue(value, "AutoEnabledSearchPattern");
                    OnPropertyChanged();
                }
            }
        }

        public bool Logging
        {
            get => SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>();
            set
            {
                if (value != SettingProvider.Instance.GetSetting("LogEnabled").GetValue<bool>())
                {
                    SettingProvider.Instance.GetSetting("LogEnabled").SetValue(value);
                    OnPropertyChanged();
                }
            }
        }

        public MHLType MHLType
        {
            get => SettingProvider.Instance.GetSetting("MHL").GetValue<MHLType>();
            set
            {
                if (value != SettingProvider.Instance.GetSetting("MHL").GetValue<MHLType>())
                {
                    SettingProvider.Instance.GetSetting("MHL").SetValue(value);
                    // Keeps SelectedMHLTypeIndex in step. The index getter already reads the newly
                    // stored MHLType, so this nested set finds equal values and returns without
                    // recursing.
                    SelectedMHLTypeIndex = (int)value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// True only with checkpoints on, Archive mode and AllowProOption all holding at once.
        /// </summary>
        public bool AscMhlTypeEnabled => Checkpoint && CheckpointMode == CheckpointMode.Archive && AllowProOption;

        public string AscMhlTypeEnabledContent => AscMhlTypeEnabled ? Hedge.MHLTypeASCEnabled : Hedge.MHLTypeASCDisabled;

        /// <summary>
        /// The index is the enum's integer value, so list position n maps to MHLType n. Trace:
        /// setting 2 while 0 is stored calls MHLType = 2, which stores 2. That setter then finds
        /// the index already equal, raises MHLType, and returns here, where SelectedMHLTypeIndex is
        /// raised.
        /// </summary>
        public int SelectedMHLTypeIndex
        {
            get => (int)MHLType;
            set
            {
                if (value != (int)MHLType)
                {
                    MHLType = (MHLType)value;
                    OnPropertyChanged();
                }
            }
        }

        public bool LegacyChecksumsEnabled
        {
            get => SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("LegacyEnabled");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("LegacyEnabled"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "LegacyEnabled");
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Builds a new list of every LegacychecksumType value on each read.
        /// </summary>
        public List<LegacychecksumType> LegacyChecksumTypes => Enum.GetValues(typeof(LegacychecksumType)).Cast<LegacychecksumType>().ToList();

        public LegacychecksumType LegacyChecksumType
        {
            get => SettingProvider.Instance.GetSetting("Hashing").GetValue<LegacychecksumType>("LegacyType");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Hashing").GetValue<LegacychecksumType>("LegacyType"))
                {
                    SettingProvider.Instance.GetSetting("Hashing").SetValue(value, "LegacyType");
                    OnPropertyChanged();
                }
            }
        }

        public bool MHLSidecars
        {
            // Reads the "MHL" sub-key of the Sidecar setting, which is separate from the MHL
            // setting behind MHLType.
            get => SettingProvider.Instance.GetSetting("Sidecar").GetValue<bool>("MHL");
            set
            {
                if (value != SettingProvider.Instance.GetSetting("Sidecar").GetValue<bool>("MHL"))
                {
                    SettingProvider.Instance.GetSetting("Sidecar").SetValue(value, "MHL");
                    OnPropertyChanged();
                }
            }
        }
    }
}
