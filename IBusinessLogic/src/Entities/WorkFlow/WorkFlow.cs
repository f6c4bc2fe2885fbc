/*
 * Keeps the workflow presets shown to the user, the selected one and the session settings around
 * them, behind a shared provider created on first use. Presets are loaded from the presets
 * location when first needed and again on each application activation. Loading drops pro-only
 * workflows unless allowed, carries session-persistent review values over from the previous list,
 * and then reselects a preset. Saving writes review values and organize options back to a preset
 * file and reloads. When no presets exist, the selection is built instead from the default copy
 * workflow filled from organize settings.
 */
using IBusinessLogic.Entities.Review;
using Localization;
using OffShootSettings;
using Resources;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.ComponentModel;

using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using FenleNex;

using FenleNex.Win.SharedDependencies.Utilities.StringExtensions;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using log4net;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Preset;
using FenleNex.Win.SharedDependencies.Utilities;
namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// Raises PropertyChanged with explicit names, so bindings also refresh for computed properties
    /// such as PresetsUsed and OrganizeValuesAreDefault.
    /// </summary>
    public class WorkFlowProvider : INotifyPropertyChanged
    {
        private static WorkFlowProvider _workFlowProvider;
        private bool _presetsLoaded = false;
        public WorkFlowCopy ReviewingPreset;

        /// <summary>
        /// Created on first access; every later access through Instance returns that same object.
        /// </summary>
        public static WorkFlowProvider Instance
        {
            get
            {
                if (_workFlowProvider == null) { _workFlowProvider = new WorkFlowProvider(); }
                return _workFlowProvider;
            }
        }
        public static readonly String WORKFLOW_NONE = "None";

        /// <summary>
        /// The workflows shown to the user. Each load replaces the whole list, and the old list is
        /// also where the previous session values come from.
        /// </summary>
        public AsyncObservableCollection<WorkFlowCopy> Presets = new AsyncObservableCollection<WorkFlowCopy>();
        /// <summary>
        /// Guards LoadWorkFlows; because it is static, every provider instance shares it.
        /// </summary>
        private static readonly object _lock = new object();
        private WorkFlowCopy _selectedPreset;
        /// <summary>
        /// Raw presets as read from disk, kept beside Presets so a save can find and rewrite the
        /// matching preset file.
        /// </summary>
        private List<Preset.Preset> _presets;

        public WorkFlowProvider()
        {


            // Only changes to organize settings whose names match one of these, ignoring case,
            // refresh OrganizeValuesAreDefault; these are the same keys ResetOrganizeSettings
            // deletes.
            SettingProvider.Instance.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName.In(StringComparison.InvariantCultureIgnoreCase, "FilterRules", "LabelPattern", "RenamePattern", "FolderFormatIncrementer", "FolderFormatPattern", "IgnoreFolders"))
                {
                    OrganizeSettings_PropertyChanged(s, e);
                }
            };


            // Every time the application window is activated the presets are reloaded from disk,
            // so edits made outside the tool are picked up. Where WPF is not there at all (the
            // tests off Windows) no window activates.
            try
            {
                SubscribeToApplicationActivated();
            }
            catch (FileNotFoundException)
            {
            }

        }

        /// <summary>
        /// Keeps the reference to the WPF Application type out of the constructor's body. The type
        /// is then resolved only when this method is compiled on first call, so a missing assembly
        /// surfaces inside the constructor's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SubscribeToApplicationActivated()
        {
            Application.Current.Activated += Current_Activated;
        }

        /// <summary>
        /// Each activation reloads with no explicit name, so the stored session preset is
        /// reselected.
        /// </summary>
        private void Current_Activated(object sender, EventArgs e)
        {
            LoadWorkFlows();
        }

        private void OrganizeSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            NotifyPropertyChanged("OrganizeValuesAreDefault");
        }

        public bool PresetsUsed
        {
            get
            {
                // The first query triggers a load; LoadWorkFlows sets the loaded flag itself.
                if (!_presetsLoaded) LoadWorkFlows();
                return Presets.Count > 0;
            }
        }

        public bool OrganizeValuesAreDefault
        {
            get
            {
                // True only when no presets exist and the selected organize settings match the
                // defaults.
                return !PresetsUsed && WorkFlowHelper.OrganizeValuesAreDefault(SelectedPreset);
            }
        }

        public bool PresetsEnabled
        {
            get
            {
                // Without presets this is always true, whatever the stored session value.
                return !this.PresetsUsed || SettingProvider.Instance.GetValue<bool>("SessionVariablePresetsEnabled");
            }
            set
            {
                // Writes and notifies only when the stored value actually changes.
                if (value != SettingProvider.Instance.GetValue<bool>("SessionVariablePresetsEnabled"))
                {
                    SettingProvider.Instance.SetValue("SessionVariablePresetsEnabled", value);
                    NotifyPropertyChanged("PresetsEnabled");
                }


            }
        }

        public bool ReviewVisible
        {
            get
            {
                return SettingProvider.Instance.GetValue<bool>("SessionVariableReviewVisible");
            }
            set
            {
                // Setting false removes the key rather than storing false.
                if (value)
                {
                    SettingProvider.Instance.SetValue("SessionVariableReviewVisible", value);
                }
                else
                {
                    SettingProvider.Instance.DeleteValue("SessionVariableReviewVisible");
                }
                NotifyPropertyChanged("ReviewVisible");
            }
        }

        public WorkFlowCopy DefaultOrganizeSettings
        {
            get
            {
                // Takes the first WorkFlowCopy from a freshly built default list, not the selected
                // preset.
                return GetDefaultWorkFlows().Where(workflow => workflow is WorkFlowCopy).First() as WorkFlowCopy;
            }
        }

        public WorkFlowCopy SelectedPreset
        {
            get
            {

                // Without presets, the first read builds the selection from the default copy
                // workflow filled with the current organize settings and caches it. With presets
                // it can stay null until SelectPreset finds a match.
                if (!PresetsUsed && _selectedPreset == null)
                {
                    _selectedPreset =
                    WorkFlowHelper.PopulatedWithOrganizeSettings(GetDefaultWorkFlows().Where(workflow => workflow is WorkFlowCopy).First() as WorkFlowCopy);
                }
                return _selectedPreset;
            }

            private set
            {
                // The name is stored only when presets exist, so it can be reselected on the next
                // load; a null selection deletes the stored name.
                if (value != _selectedPreset)
                {
                    _selectedPreset = value;
                    if (PresetsUsed)
                    {
                        if (_selectedPreset == null)
                        {
                            SettingProvider.Instance.DeleteValue("SessionVariableSelectedPreset");
                        }
                        else
                        {
                            SettingProvider.Instance.SetValue("SessionVariableSelectedPreset", _selectedPreset.Name);
                        }
                    }
                    NotifyPropertyChanged("SelectedPreset");
                }
                // These two are raised on every set, even when the value did not change.
                NotifyPropertyChanged("PresetsUsed");
                NotifyPropertyChanged("OrganizeValuesAreDefault");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void SelectPreset(string name)
        {
            if (PresetsUsed)
            {
                // A null name falls back to the stored session preset name. The match is exact,
                // and if nothing matches, the current selection stays.
                SelectedPreset = Presets.FirstOrDefault(workflow => workflow.Name.Equals(name ?? SettingProvider.Instance.GetValue<string>("SessionVariableSelectedPreset"))) ?? SelectedPreset;
            }
            else
            {
                // Without presets, a fresh organize selection replaces the old one, but review
                // values already entered on the old selection are copied into it first.
                var newOrganizeSettings = WorkFlowHelper.PopulatedWithOrganizeSettings(GetDefaultWorkFlows().Where(workflow => workflow is WorkFlowCopy).First() as WorkFlowCopy);

                if (SelectedPreset?.SourceReview != null)
                {
                    WorkFlowHelper.CopyReviewValues(Instance.SelectedPreset.SourceReview, newOrganizeSettings.SourceReview, false);
                }
                Instance.SelectedPreset = newOrganizeSettings;
            }
        }

        public void LoadWorkFlows(string? workFlowToSelect = null)
        {
            // Set before locking, so reading PresetsUsed during the load does not start another
            // load.
            _presetsLoaded = true;

            // Monitor locks are reentrant, so this check is what makes a nested call on the same
            // thread return without reloading; calls from other threads wait at Enter.
            if (!Monitor.IsEntered(_lock))
            {
                Monitor.Enter(_lock);
                try
                {
                    // load presets
                    _presets = PresetHelper.LoadPresets(SettingProvider.Instance.GetValue<string>("PresetsLocation"));

                    // prepare workflows which are shown to the user
                    var workflows = WorkFlowHelper.MapToWorkflows(_presets, SettingProvider.Instance.AllowProOption);

                    // Without the pro option, workflows with a source review are dropped; with it,
                    // their review is forced visible and the workflow is marked pro.
                    if (!SettingProvider.Instance.AllowProOption)
                    {
                        workflows = workflows.Where(workFlow => (workFlow as WorkFlowCopy).SourceReview == null).ToList();
                    }
                    else
                    {
                        workflows.ForEach(workFlow =>
                        {
                            if ((workFlow as WorkFlowCopy).SourceReview != null)
                            {
                                (workFlow as WorkFlowCopy).SourceReview.AlwaysShow = true; // ensure review is visible
                                (workFlow as WorkFlowCopy).Pro = true;
                            }
                        });
                    }


                    // Workflows with a clip review are likewise dropped without the pro option.
                    if (!SettingProvider.Instance.AllowProOption)
                    {
                        workflows = workflows.Where(workFlow => (workFlow as WorkFlowCopy).ClipReview == null).ToList();
                    }


                    workflows.ForEach(workFlow => { WorkFlowHelper.AddVariablesToSourceReview(workFlow as WorkFlowCopy); });

                    // Must run before ReplaceAll, because it reads the previous Presets to carry
                    // session values forward.
                    LoadSessionPersistentSourceReviewValues(workflows);

                    // Hides the review when every preset has disappeared since the previous load.
                    if (workflows.Count == 0 && Presets.Count > 0)
                    {
                        ReviewVisible = false;
                    }

                    if (workflows.Count > 0)
                    {
                        // Once any preset exists, the six stored organize-setting keys are
                        // deleted.
                        ResetOrganizeSettings();
                    }

                    Presets.ReplaceAll(workflows.Select(workflow => (workflow as WorkFlowCopy)));

                    // Runs after ReplaceAll so the lookup sees the new list; a null argument
                    // reselects the stored session preset.
                    SelectPreset(workFlowToSelect);
                }
                finally
                {
                    Monitor.Pulse(_lock);
                    Monitor.Exit(_lock);
                }
            }
        }

        /// <summary>
        /// Matches new workflows to previous ones by name, ignoring case, and matches fields by
        /// Variable. Selection fields always keep their old SelectedKey. A field whose old copy was
        /// session-persistent becomes session-persistent too, and takes the old value when both
        /// fields have the same type; for example, an old string field holding A passes A to the
        /// new one.
        /// </summary>
        private void LoadSessionPersistentSourceReviewValues(List<IWorkFlow> workFlows)
        {
            // copy previously set persistency values of shown to new source review
            workFlows
                .Where(workflow => (workflow as WorkFlowCopy).SourceReview != null)
                .Select(workflow => workflow as WorkFlowCopy)
                .ToList()
                .ForEach(wf =>
                {
                    var oldSourceReviewHavingSessionPersistencyFields = Presets.FirstOrDefault(srp => srp.Name.Equals(wf.Name, StringComparison.InvariantCultureIgnoreCase) && srp.SourceReview != null);
                    if (oldSourceReviewHavingSessionPersistencyFields != null && wf.SourceReview != null)
                    {
                        wf.SourceReview.Fields.ForEach(srf =>
                        {
                            var oldFieldHavingSessionPersistency = oldSourceReviewHavingSessionPersistencyFields.SourceReview.Fields.FirstOrDefault(f => f.Variable == srf.Variable);
                            if (oldFieldHavingSessionPersistency != null && oldFieldHavingSessionPersistency is ReviewFieldSelection && srf is ReviewFieldSelection)
                            {
                                (srf as ReviewFieldSelection).SelectedKey = (oldFieldHavingSessionPersistency as ReviewFieldSelection).SelectedKey;
                            }

                            if (oldFieldHavingSessionPersistency?.Persistent == PersistenceType.SESSION)
                            {
                                srf.Persistent = PersistenceType.SESSION;

                                if (oldFieldHavingSessionPersistency is ReviewFieldString && srf is ReviewFieldString)
                                {
                                    (srf as ReviewFieldString).Value = (oldFieldHavingSessionPersistency as ReviewFieldString).Value;
                                }
                                else if (oldFieldHavingSessionPersistency is ReviewFieldSelection && srf is ReviewFieldSelection)
                                {
                                    (srf as ReviewFieldSelection).Value = (oldFieldHavingSessionPersistency as ReviewFieldSelection).Value;
                                }
                                else if (oldFieldHavingSessionPersistency is ReviewFieldInteger && srf is ReviewFieldInteger)
                                {
                                    (srf as ReviewFieldInteger).Value = (oldFieldHavingSessionPersistency as ReviewFieldInteger).Value;
                                }
                                else if (oldFieldHavingSessionPersistency is ReviewFieldBoolean && srf is ReviewFieldBoolean)
                                {
                                    (srf as ReviewFieldBoolean).Value = (oldFieldHavingSessionPersistency as ReviewFieldBoolean).Value;
                                }
                                else if (oldFieldHavingSessionPersistency is ReviewFieldDateTime && srf is ReviewFieldDateTime)
                                {
                                    (srf as ReviewFieldDateTime).Value = (oldFieldHavingSessionPersistency as ReviewFieldDateTime).Value;
                                }
                            }
                        });
                    }
                });
        }

        /// <summary>
        /// With presets, the whole workflow is saved to its preset file. Without them, only the
        /// review persistence step runs, and the incrementer is written to the settings when
        /// IncrementerIsUsed is true.
        /// </summary>
        public void SaveSourceReviewValuesAndIncrementer(WorkFlowCopy workFlow)
        {
            if (workFlow != null)
            {
                if (Instance.PresetsUsed)
                {
                    SaveWorkFlow(workFlow, true);
                }
                else
                {

                    ProcessReviewPersistency(workFlow);

                    if (workFlow.IncrementerIsUsed)
                    {
                        SettingProvider.Instance.SetValue("FolderFormatIncrementer", workFlow.Incrementer);
                    }
                }
            }
        }

        public WorkFlowCopy SaveClipReviewValues(WorkFlowCopy workFlow)
        {
            if (workFlow != null && workFlow.ClipReview != null)
            {
                // The copy is taken before SaveWorkFlow resets fields, so the returned workflow
                // keeps the values as entered, with default patterns applied; null means there is
                // no clip review.
                WorkFlowCopy defaultWorkFlow = workFlow.DeepCopy();
                SaveWorkFlow(workFlow, false, true);

                return WorkFlowHelper.WithDefaultPatterns(defaultWorkFlow);
            }
            return null;
        }

        public void RestoreSourceReviewValuestoDefault(WorkFlowCopy workFlow)
        {
            // Every source review field is reset, then only review variables are saved, and only
            // if some field is Hedge-persistent.
            workFlow.SourceReview.Fields.ForEach((field) => field.ResetValue());
            SaveWorkFlow(workFlow, false, true);
        }

        public void SaveWorkFlow(WorkFlowCopy workFlow, bool persistOrganizeValues = true, bool onlyReviewVariables = false)
        {
            // Presets are matched by exact, case-sensitive name, unlike the case-insensitive match
            // used when carrying session values; a name with no match gets a new preset.
            var preset = _presets.FirstOrDefault(p => p.Name.Equals(workFlow.Name)) ?? new Preset.Preset();

            // Runs on every call and resets fields even when nothing is written afterwards.
            var valuesWerePersisted = ProcessReviewPersistency(workFlow);

            if (persistOrganizeValues || valuesWerePersisted)
            {
                // A preset without a name is new: it gets a file named after the workflow and is
                // added to both the raw and the shown lists.
                if (string.IsNullOrEmpty(preset.Name))
                {
                    preset.FileName = $"{workFlow.Name}.hedge";
                    _presets.Add(preset);
                    Presets.Add(workFlow);
                }

                WorkFlowHelper.MapToPreset(workFlow, preset, onlyReviewVariables);

                PresetHelper.SavePresets(_presets, preset.FileName);

                // Reloads and reselects this workflow; if the same thread already holds the load
                // lock, the reload is skipped.
                LoadWorkFlows(workFlow.Name);
            }
        }

        /// <summary>
        /// For each review that is present, resets fields with Request persistence and date fields
        /// holding today's date, where today comes from CurrentDate. It then reports whether any
        /// field in either review is Hedge-persistent. For example, a date field set to today is
        /// cleared, while one set to yesterday is kept.
        /// </summary>
        private static bool ProcessReviewPersistency(WorkFlowCopy workFlow)
        {
            var valuesWillBePersisted = false;
            if (workFlow.SourceReview != null)
            {
                workFlow.SourceReview.Fields.Where(srf => srf.Persistent == PersistenceType.Request).ToList().ForEach((field) => field.ResetValue());

                var now = SettingProvider.Instance.CurrentDate;

                workFlow.SourceReview.Fields.Where(srf =>
                {
                    if (srf is ReviewFieldDateTime)
                    {
                        if ((srf as ReviewFieldDateTime).Value.HasValue)
                        {
                            return (srf as ReviewFieldDateTime).Value.Value.Date == now.Date;
                        }
                    }
                    return false;
                }).ToList().ForEach((field) => field.ResetValue());

                valuesWillBePersisted = workFlow.SourceReview.Fields.Any(srf => srf.Persistent.In(PersistenceType.Hedge));
            }

            if (workFlow.ClipReview != null)
            {
                workFlow.ClipReview.Fields.Where(srf => srf.Persistent == PersistenceType.Request).ToList().ForEach((field) => field.ResetValue());

                var now = SettingProvider.Instance.CurrentDate;

                workFlow.ClipReview.Fields.Where(srf =>
                {
                    if (srf is ReviewFieldDateTime)
                    {
                        if ((srf as ReviewFieldDateTime).Value.HasValue)
                        {
                            return (srf as ReviewFieldDateTime).Value.Value.Date == now.Date;
                        }
                    }
                    return false;
                }).ToList().ForEach((field) => field.ResetValue());

                // The clip result is OR-ed with the source result, so a single Hedge field in
                // either review is enough.
                valuesWillBePersisted = valuesWillBePersisted || workFlow.ClipReview.Fields.Any(srf => srf.Persistent.In(PersistenceType.Hedge));
            }

            return valuesWillBePersisted;
        }
        public static List<IWorkFlow> GetDefaultWorkFlows()
        {
            // Builds a new two-item list on each call, with the default copy workflow first and
            // then the verification workflow.
            return new List<IWorkFlow>() { WorkFlowHelper.GetDefaultWorkFlowCopy(), WorkFlowHelper.GetDefaultWorkFlowVerification() };
        }

        /// <summary>
        /// Deletes the six organize keys that the constructor watches.
        /// </summary>
        private static void ResetOrganizeSettings()
        {
            SettingProvider.Instance.DeleteValue("FilterRules");
            SettingProvider.Instance.DeleteValue("RenamePattern");
            SettingProvider.Instance.DeleteValue("FolderFormatPattern");
            SettingProvider.Instance.DeleteValue("FolderFormatIncrementer");
            SettingProvider.Instance.DeleteValue("IgnoreFolders");
            SettingProvider.Instance.DeleteValue("LabelPattern");
        }
    }

    public class WorkFlowVerification: IWorkFlow
    {
        public HashTypeEnum HashType { get; set; }
       
        public WorkFlowVerification()
        {
            // A new verification workflow hashes with XXH128 unless the hash type is set
            // otherwise.
            HashType = HashTypeEnum.XXH128;
        }
    }
}
