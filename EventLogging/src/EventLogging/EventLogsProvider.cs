/*
 * Turns application events into JSON messages and hands each one to a user-chosen Python script.
 * Every public event method reads its own script path setting and returns at once when that path
 * is null or empty. Otherwise it copies the incoming data into a message class whose JSON keys
 * carry an event prefix, then passes that message to RunScript. RunScript checks the scripting and
 * pro-option switches on each call, then serializes, escapes and starts the script on a
 * thread-pool task, so the caller does not wait for it. GetSupportedEvents lists the same ten
 * events for display.
 */
using EventLogging.Interfaces;
using EventLogging.Interfaces.ScriptEventMessages;
using Localization;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OffShootSettings;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.Utilities.Python;

namespace EventLogging
{
    public class EventLogsProvider : IEventLogs
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the single shared instance, created on the first read of Instance. The constructor
        /// is private, so Instance is the only way to get an object.
        /// </summary>
        private static EventLogsProvider _eventLogsProvider = null;

        private EventLogsProvider()
        {

        }

        public static IEventLogs Instance
        {
            get
            {
                if (_eventLogsProvider == null)
                    _eventLogsProvider = new EventLogsProvider();
                return _eventLogsProvider;
            }
        }

        public void DiskAdded(DiskInformation diskInformation)
        {
            // The path is looked up on each call and not stored here. The key is "EventScript"
            // followed by the event name, the same name GetSupportedEvents gives as Setting.
            var path = SettingProvider.Instance.GetValue<string>("EventScriptDiskAdded");
            // With no script configured, the event is dropped before the scripting switches are
            // checked, so nothing is logged for it.
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new DiskAddedEvent
            {
                Allowed = diskInformation.Allowed,
                AvailableDiskSpace = diskInformation.AvailableDiskSpace,
                DeviceName = diskInformation.DeviceName,
                DiskSize = diskInformation.DiskSize,
                Hidden = diskInformation.Hidden,
                ModelName = diskInformation.ModelName,
                MountedAt = diskInformation.MountedAt.ToString("yyyyMMddHHmmss"),
                ProtocolName = diskInformation.ProtocolName,
                RootFilePath = diskInformation.RootFilePath,
                Title = diskInformation.Title,
                VolumeKind = diskInformation.VolumeKind
            };
            RunScript(path, scriptEvent);
        }
        public void DiskRemoved(DiskInformation diskInformation)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptDiskRemoved");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new DiskRemovedEvent
            {
                UnMountedAt = DateTime.Now.ToString("yyyyMMddHHmmss"),
                RootFilePath = diskInformation.RootFilePath,
                Title = diskInformation.Title
            };
            RunScript(path, scriptEvent);
        }

        public void DiskBusy(DiskInformation diskInformation)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptDiskBusy");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new DiskBusyEvent
            {
                RootFilePath = diskInformation.RootFilePath,
                Title = diskInformation.Title
            };
            RunScript(path, scriptEvent);
        }

        public void DiskIdle(DiskInformation diskInformation, bool source, bool destination, bool hasFailedTransfers)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptDiskIdle");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new DiskIdleEvent
            {
                DiskType = $"{(source ? "Source" : "")}{(destination ? "Destination" : "")}",
                HasFailedTransfers = hasFailedTransfers ? "YES" : "NO",
                RootFilePath = diskInformation.RootFilePath,
                Title = diskInformation.Title
            };
            RunScript(path, scriptEvent);
        }

        public void AllDisksIdle()
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptAllDisksIdle");
            if (string.IsNullOrEmpty(path))
                return;
            // Has no fields, so the script receives an empty JSON object, {}.
            var scriptEvent = new AllDisksIdleEvent();
            RunScript(path, scriptEvent);
        }

        public void SourceAdded(string sourceName, string[] sourcePaths)
        {

            var path = SettingProvider.Instance.GetValue<string>("EventScriptSourceAdded");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new SourceAddedEvent
            {
                SourceName = sourceName,
                SourcePaths = sourcePaths
            };
            RunScript(path, scriptEvent);
        }

        public void AppStarted()
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptAppStarted");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new AppStartedEvent();
            RunScript(path, scriptEvent);
        }
        public void FileCopyCompleted(FileCopyInformation copyInformation)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptFileCopyCompleted");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new FileCopyCompletedEvent()
            {
                Id = copyInformation.Id,
                SourceVolumeName = copyInformation.SourceVolumeName,
                SourcePaths = copyInformation.SourcePaths,
                DestinationVolumeName = copyInformation.DestinationVolumeName,
                DestinationPath = copyInformation.DestinationPath,
                StartedAt = copyInformation.Started.ToString("yyyyMMddHHmmss"),
                BytesCopied = copyInformation.TotalAmountOfTransferredBytes,
                Duration = (DateTime.Now - copyInformation.Started).TotalSeconds,
                CheckpointMode = copyInformation.CheckpointEnabled ? FenleNex.Win.SharedDependencies.Utilities.Enums.EnumHelper.GetEnumDescription(copyInformation.CheckpointMode) : "Off",
                OrganizeValues = copyInformation.OrganizeValues,
                PresetName = copyInformation.PresetName,
                SourceReview = copyInformation.SourceReview,
                State = ConvertState(copyInformation.FinalState),
                TransferLogJSONPath = copyInformation.TransferLogJsonPath,
                MhlPath = copyInformation.MhlPath
            };
            RunScript(path, scriptEvent);
        }

        public void CheckpointIssue(string filePath)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptCheckpointIssue");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new CheckpointIssueEvent()
            {
                Description = "Inconsistent reads detected on Source.",
                FilePath = filePath
            };
            RunScript(path, scriptEvent);
        }

        public void TransfersAdded(TransferType transferType, TransferGroupInformation[] transferGroups, DateTime addedAt)
        {
            var path = SettingProvider.Instance.GetValue<string>("EventScriptTransfersAdded");
            if (string.IsNullOrEmpty(path))
                return;
            var scriptEvent = new TransfersAddedEvent()
            {
                AddedAt = addedAt.ToString("yyyyMMddHHmmss"),
                TransferType = transferType == TransferType.MOVE ? "Move" : "Transfer",
                TransferGroups = transferGroups.Select(transfergroup => new Transfergroup() 
                { Id = transfergroup.Id,
                  SourcePaths = transfergroup.SourcePaths,
                  SourceLabel = transfergroup.SourceLabel,
                  Transfers = transfergroup.Transfers.Select(transfer => new Transfer() 
                  { Id = transfer.Id, 
                    SourcePaths = transfer.SourcePaths,
                    SourceLabel = transfer.SourceLabel, 
                    DestinationPath = transfer.DestinationPath
                  }).ToArray()
                })
                .ToArray()
            };
            RunScript(path, scriptEvent);
        }

        private void RunScript(string script, EventBase scriptEvent)
        {
            // Both switches are read again on every event. Scripting needs the
            // EventScriptAllowScripting setting and the pro option to be true together.
            var allowed = SettingProvider.Instance.GetValue<bool>("EventScriptAllowScripting");
            if (allowed && SettingProvider.Instance.AllowProOption)
            {
                // Fire-and-forget: each event gets its own task, so two events can run their
                // scripts at the same time and finish in any order.
                Task.Run(() =>
                {
                    try
                    {
                        // The JSON goes in as the single script argument, with a backslash before
                        // every double quote: {"a":1} becomes {\"a\":1}. Backslashes directly before a
                        // double quote are doubled so they survive command-line parsing.
                        var result = PythonHelper.RunScript(script, new[] { Regex.Replace(JsonConvert.SerializeObject(scriptEvent), @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"") });
                        // Script output is logged only when it is non-empty.
                        if (!string.IsNullOrEmpty(result))
                            _logger.Info("Python Script returned: " + result);

                    }
                    catch (Exception ex)
                    {
                        // Failures are caught and logged here with the exception message only.
                        // They never reach the event method or its caller.
                        _logger.Error("Failed to run script " + script + ". Message: " + ex.Message);
                    }
                });
            }
            else
            {
                // Logged once for each event that has a script path while scripting is off.
                _logger.Info("Running scripts was not approved");
            }
        }
        /// <summary>
        /// Maps copy-engine state names, in any letter case, to the labels scripts receive. Several
        /// states share a label: PAUSED, PROCESSING and FINISHING all report "Copying". The
        /// transfers' own names for an end state map as their status line shows them (Completed
        /// and Rolled_Back as a success, Aborted as stopped). Any other value gets the default label.
        /// </summary>
        private string ConvertState(string copyInformationState)
        {
            // Upper-casing first makes "completed", "Completed" and "COMPLETED" all give Success.
            // A null argument throws NullReferenceException.
            switch (copyInformationState.ToUpperInvariant())
            {
                case "INDEXING":
                    return "Preparing";

                case "QUEUED":
                case "STARTED":
                    return "Waiting";

                case "PAUSED":
                case "PROCESSING":
                case "FINISHING":
                    return "Copying";

                case "CANCELED":
                case "CANCELING":
                    return "Canceled";

                case "FAILED":
                    return "Failed";

                case "SUCCEEDED":
                case "COMPLETED":
                case "ROLLED_BACK":
                    return "Success";

                case "COMPLETED_WITH_WARNINGS":
                    return "Warnings";

                case "LIMITED":
                    return "Limited";

                case "STOPPED":
                case "ABORTED":
                    return "Stopped";

                default:
                    return "unknow state";
            }
        }

        public List<EventScriptInformation> GetSupportedEvents()
        {
            // Builds a new list on every call, in a fixed order. Each Setting equals the settings
            // key its handler reads without the "EventScript" prefix; for example, DiskIdle
            // matches EventScriptDiskIdle. The AppStarted name and description have the
            // application name inserted through string.Format.
            return new List<EventScriptInformation>()
            {
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListDiskAddedName, Description = Localized.SettingsScriptingEventsListDiskAddedDescription, Setting = "DiskAdded"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListDiskRemovedName, Description = Localized.SettingsScriptingEventsListDiskRemovedDescription, Setting = "DiskRemoved"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListDiskBusyName, Description = Localized.SettingsScriptingEventsListDiskBusyDescription, Setting = "DiskBusy"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListDiskIdleName, Description = Localized.SettingsScriptingEventsListDiskIdleDescription, Setting = "DiskIdle"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListAllDisksIdleName, Description = Localized.SettingsScriptingEventsListAllDisksIdleDescription, Setting = "AllDisksIdle"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListSourceAddedName, Description= Localized.SettingsScriptingEventsListSourceAddedDescription, Setting= "SourceAdded"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListTransfersAddedName, Description = Localized.SettingsScriptingEventsListTransfersAddedDescription, Setting = "TransfersAdded"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListFileCopyCompletedName, Description = Localized.SettingsScriptingEventsListFileCopyCompletedDescription, Setting = "FileCopyCompleted"},
                new EventScriptInformation(){ Name = Localized.SettingsScriptingEventsListCheckpointIssueName, Description = Localized.SettingsScriptingEventsListCheckpointIssueDescription, Setting = "CheckpointIssue"},
                new EventScriptInformation(){ Name = string.Format(Localized.SettingsScriptingEventsListAppStartedName, SettingProvider.Instance.AppName), Description = string.Format(Localized.SettingsScriptingEventsListAppStartedDescription, SettingProvider.Instance.AppName), Setting = "AppStarted"}


            }.Where(item => item != null).ToList();

        }
    }
}
