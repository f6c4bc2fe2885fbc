/*
 * Tracks one copy-and-verify job from a source node to a single destination node inside a transfer
 * group, from queuing to final report. IndexDestination compares the source index with the
 * destination and fills ProcessList and the byte totals. StartProcessing reserves space and starts
 * timing, and the two progress reporters then update percentages, speed and remaining time; those
 * updates go to PropertyChanged listeners and, when enabled, to the Connect dashboard. Each file
 * or folder outcome comes in through AddProcessResult, and once all queued entries have a result
 * the job calls Finish. SetJobStatus derives the final status from the collected results, and
 * CreateTransferLogAndEvent writes the execution log once and raises the completion event and
 * alerts. The result list is shared by all of these and is guarded by _processResultsLock.
 */
using ExecutionLogging.Interfaces;
using ExecutionLogic.Process;
using ExecutionLogic.Logic;
using ExecutionLogic.Sidecar;
using EventLogging;
using EventLogging.Interfaces;
using log4net;
using Newtonsoft.Json;
using OffShootSettings;
using Resources;
using Resources.Logic;
using Resources.Types;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Alert;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Entities.Job;
using JobEventArgs = IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Storage;
using FenleNex.Win.SharedDependencies.Connect;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Json;
using FenleNex.Win.SharedDependencies.Utilities.ProcessHelper;
using TransferJobFailureReason = Resources.Types.TransferJobFailureReason;
using TransferProcessState = Resources.Types.TransferProcessState;
using System.Reflection;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection.PortableExecutable;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Sentry;

namespace ExecutionLogic.Job
{
    public partial class Transfer : ITransfer
    {
        #region Events
        /// <summary>
        /// Raised through the three Invoke helpers below with deletion, execution or restart event
        /// args. Listeners tell the kinds apart by the type of the args, because the delegate type
        /// is the same for all three.
        /// </summary>
        public event JobExecutionEventHandler ExecutionEvent;
        /// <summary>
        /// Raised by NotifyPropertyChanged, which takes its name from the calling property unless
        /// one is passed explicitly, as the Status setter does for its derived properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region fields
        /// <summary>
        /// Statistics record for the event log. Indexing adds skipped bytes to it, log creation
        /// adds per-file success and failure counts, and the end of CreateTransferLogAndEvent
        /// stamps the final state and paths before handing it to EventLogsProvider. Its Started
        /// time, set in StartProcessing, is also the base of ElapsedTime.
        /// </summary>
        private FileCopyInformation _fileCopyInformation;
        /// <summary>
        /// Execution log for this job. Commence is called in StartProcessing, per-file Log calls
        /// are made during indexing, validation and log creation, and Finish returns the paths of
        /// the written logs. Its ProcessReport also feeds GetBiggestFileFromSourceIndex and
        /// UpdateContentDate.
        /// </summary>
        private IExecutionLog _iExecutionLog;
        /// <summary>
        /// Holds the fatal exception's message or the message of the result chosen by
        /// SetErrorDescriptionAndFailureReason. It stays null until one of those runs.
        /// </summary>
        private string _errorDescription;
        /// <summary>
        /// Outcomes in arrival order, later rewritten in place by ValidateTransferOnDestination.
        /// Writers take _processResultsLock. ProcessResults hands out an AsReadOnly wrapper, which
        /// is a live view of this list, not a copy.
        /// </summary>
        private List<IProcessResult> _processResults;
        /// <summary>
        /// Sticky flag. Once set by AddProcessResult it stays true for the life of the job and
        /// stops further results from being stored.
        /// </summary>
        private bool _fatalException;
        private bool _canceledByUser;
        /// <summary>
        /// Each processor gets CreateSidecar for every successful file result, in list order. One
        /// processor type also receives content-date updates from UpdateContentDate.
        /// </summary>
        private List<ISidecarProcessor> _sidecarProcessors;
        /// <summary>
        /// The logger is named after the declaring type, found by reflection on the method that
        /// runs this initializer.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Gates every push to ConnectController. The constructor assigns it last, so the setters
        /// that run during construction never see it as true.
        /// </summary>
        private bool _connectEnabled = false;
        #endregion

        #region interface getters
        /// <summary>
        /// The owning group. This job asks it to start, reads its shared ProcessQueue for
        /// not-transferred files and the biggest file, and passes its MHL scopes and clips to the
        /// execution log.
        /// </summary>
        public ITransferGroup TransferGroup { get; private set; }
        public DateTime CreationTime { get; private set; }
        public int Index { get; private set; }
        public Guid Identifier { get; private set; }
        public Guid CascadeIdentifier { get; set; }
        public SourceNode SourceNode { get; private set; }
        public DestinationNode DestinationNode { get; private set; }
        /// <summary>
        /// Sum of the sizes of files that IndexDestination queued for copy, that is, files with a
        /// positive key in ProcessList. It is zero until indexing runs.
        /// </summary>
        public long TotalBytesToProcess { get; private set; }
        /// <summary>
        /// Sum of the sizes of files found already present on the destination. Progress figures
        /// count these bytes as already done.
        /// </summary>
        public long TotalBytesToSkip { get; private set; }
        public long CurrentBytesPreChecked { get; private set; }
        /// <summary>
        /// Taken as reported, not summed. Each write report replaces the value, and the percentage
        /// math treats it as the job's running total of written bytes.
        /// </summary>
        public long CurrentBytesTransferred { get; private set; }
        public long CurrentBytesVerified { get; private set; }
        public TransferJobFailureReason FailureReason { get; private set; }
        /// <summary>
        /// Maps a signed source index to its destination path. A positive key means the entry is to
        /// be processed, and the negated key means it already exists and is skipped. Its Count is
        /// what AddProcessResult compares with the number of results.
        /// </summary>
        public Dictionary<long, string> ProcessList { get; private set; }
        /// <summary>
        /// A Progress&lt;T&gt; posts each report to the SynchronizationContext captured when it was
        /// built, or to the thread pool if there is none. The handler therefore runs later and not
        /// inside the caller's Report call.
        /// </summary>
        public IProgress<ByteProgress> WriteProgress { get; private set; }
        public IProgress<ByteProgress> VerificationProgress { get; private set; }
        public DateTime? EndTime { get; private set; }
        /// <summary>
        /// Reads the live list without taking _processResultsLock.
        /// </summary>
        public IReadOnlyCollection<IProcessResult> ProcessResults { get { return _processResults.AsReadOnly(); } }
        public ISpeed WriteSpeed { get; set; }
        public ISpeed VerificationSpeed { get; set; }
        /// <summary>
        /// Reads 0 until IndexDestination creates WriteSpeed.
        /// </summary>
        public long CurrentWriteSpeed { get { return WriteSpeed?.Currentspeed ?? 0; } }
        public long CurrentVerificationSpeed { get { return VerificationSpeed?.Currentspeed ?? 0; } }
        /// <summary>
        /// Measured from the Started time that StartProcessing sets. Before that it uses whatever
        /// Started held when the record was passed in.
        /// </summary>
        public TimeSpan ElapsedTime { get { return DateTime.Now - this._fileCopyInformation.Started; } }
        /// <summary>
        /// Switches between TRANSFER and VERIFICATION with the kind of the latest progress report.
        /// It has no change notification.
        /// </summary>
        public TransferProcessState TransferProcessState { get; private set; }
        public TransferType TransferType { get; set; }
        /// <summary>
        /// Raised only by AddProcessResult. Filtered and invalid entries that IndexDestination adds
        /// straight to _processResults are not counted here.
        /// </summary>
        public int ProcessResultsCount { get; private set; }
        public bool ContinueWithBrokenMediaFiles { get; set; }

        private string _transferLog;
        /// <summary>
        /// Path of the human-readable log returned by the execution log's Finish. OpenTransferLog
        /// opens it. Setting it raises no event; TransferLogAvailable is updated separately.
        /// </summary>
        public string TransferLog
        {
            get { return _transferLog; }
            set { _transferLog = value; }
        }

        private string _transferLogJson;
        /// <summary>
        /// Path of the JSON log. CreateTransferLogAndEvent stores the same value in
        /// _fileCopyInformation.TransferLogJsonPath.
        /// </summary>
        public string TransferLogJson
        {
            get { return _transferLogJson; }
            set { _transferLogJson = value; }
        }

        private string _currentFile;
        public string CurrentFile
        {
            get { return _currentFile; }
            private set 
            {
                // Both progress handlers set this on every report. Comparing first keeps repeated
                // reports for the same file from raising events.
                if (_currentFile != value)
                {
                    this._currentFile = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int _copyProgress;
        /// <summary>
        /// Integer percentage of the write pass. Because the setter compares the rounded value, the
        /// dashboard push and the change event happen only when the whole percent moves, at most
        /// about a hundred times per pass.
        /// </summary>
        public int CopyProgress
        {
            get { return this._copyProgress; }
            set
            {
                if (this._copyProgress != value)
                {
                    this._copyProgress = value;

                    if (_connectEnabled)
                    {
                        // Plain copy has no verify pass, so the dashboard's done bytes are written
                        // plus skipped. For example, 3 GB written with 4 GB skipped reports 7 of a
                        // 10 GB total.
                        if (this.TransferType == TransferType.Copy)
                        {
                            ConnectController.Instance.UpdateTransfer(
                                Identifier,
                                DestinationNode.Storage.GetRelativePathFromRoot(DestinationNode.Path).Trim('\\'),
                                (TotalBytesToProcess + TotalBytesToSkip),
                                (CurrentBytesTransferred + TotalBytesToSkip),
                                CurrentWriteSpeed,
                                (long)(ExpectedTimeRemaining.TotalSeconds),
                                ConvertToConnectTransferStatus(this.Status));
                        }
                        else { 
                            // Verifying transfers weight both passes equally. For example, with 6
                            // GB to copy and 4 GB skipped, 6 GB written and 2 GB verified gives
                            // (6+2)/2 + 4 = 8 GB of 10 GB.
                            ConnectController.Instance.UpdateTransfer(
                                Identifier,
                                DestinationNode.Storage.GetRelativePathFromRoot(DestinationNode.Path).Trim('\\'),
                                (TotalBytesToProcess + TotalBytesToSkip),
                                (CurrentBytesTransferred + CurrentBytesVerified) / 2 + TotalBytesToSkip,
                                CurrentWriteSpeed,
                                (long)(ExpectedTimeRemaining.TotalSeconds),
                                ConvertToConnectTransferStatus(this.Status));
                        }

                    }

                    NotifyPropertyChanged();
                }
            }
        }

        private int _validationProgress;
        public int ValidationProgress
        {
            get { return this._validationProgress; }
            set
            {
                if (this._validationProgress != value)
                {
                    // Verification progress is accepted only in Verification status. Values
                    // reported in any other status are dropped, and the old value stays.
                    if (Status == JobStatus.Verification)
                    {
                        this._validationProgress = value;

                        // Only verifying transfers push here, with the same averaged figure as
                        // CopyProgress, so the dashboard bar moves during either pass. A plain
                        // copy reports through CopyProgress alone.
                        if (this.TransferType != TransferType.Copy && _connectEnabled)
                        {
                            ConnectController.Instance.UpdateTransfer(
                                Identifier,
                                DestinationNode.Storage.GetRelativePathFromRoot(DestinationNode.Path).Trim('\\'),
                                (TotalBytesToProcess + TotalBytesToSkip),
                                (CurrentBytesTransferred + CurrentBytesVerified) / 2 + TotalBytesToSkip,
                                CurrentWriteSpeed,
                                (long)(ExpectedTimeRemaining.TotalSeconds),
                                ConvertToConnectTransferStatus(this.Status));
                        }

                        NotifyPropertyChanged();
                    }
                }
            }
        }

        private TimeSpan _expectedTimeRemaining;
        public TimeSpan ExpectedTimeRemaining
        {
            get { return this._expectedTimeRemaining; }
            set
            {
                var changed = false;
                // The change event fires only when the estimate drops. A rise is stored silently,
                // so a displayed countdown never jumps up until the next drop.
                if ((this._expectedTimeRemaining.TotalSeconds - value.TotalSeconds) > 0)
                    changed = true;

                // The new value is always stored, even when no event fires, so the dashboard
                // pushes that read ExpectedTimeRemaining send the latest estimate.
                this._expectedTimeRemaining = value;

                if (changed)
                    NotifyPropertyChanged();
            }
        }

        private JobStatus _status;
        public JobStatus Status
        {
            get { return _status; }
            set
            {
                // There is no equality check. Setting the same status again still pushes to the
                // dashboard and raises all three change events.
                _status = value;

                if (_connectEnabled)
                {
                    // Every status change is pushed to the dashboard, including the one made in
                    // the constructor when enabled is still false. The count sent here excludes
                    // verified bytes.
                    ConnectController.Instance.UpdateTransfer(
                        Identifier,
                        DestinationNode.Storage.GetRelativePathFromRoot(DestinationNode.Path).Trim('\\'),
                        (TotalBytesToProcess + TotalBytesToSkip),
                        CurrentBytesTransferred + TotalBytesToSkip,
                        CurrentWriteSpeed,
                        (long)(ExpectedTimeRemaining.TotalSeconds),
                        ConvertToConnectTransferStatus(this.Status));
                }

                // TransferInProgress and RestartPossible are computed from Status and have no
                // setters, so their change events are raised here on their behalf.
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(TransferInProgress));
                NotifyPropertyChanged(nameof(RestartPossible));
            }
        }

        /// <summary>
        /// None counts as in progress, so a newly built job already reports true. Of the statuses
        /// used in this file, Rolling_Back, Completed, COMPLETED_WITH_WARNINGS, Skipped and LIMITED
        /// belong to neither this set nor RestartPossible.
        /// </summary>
        public bool TransferInProgress => Status.In(JobStatus.None, JobStatus.Waiting, JobStatus.Copy, JobStatus.Verification, JobStatus.PAUSED);

        /// <summary>
        /// Every failed or undone end state allows a restart. Completed and COMPLETED_WITH_WARNINGS
        /// do not, and neither does LIMITED.
        /// </summary>
        public bool RestartPossible => Status.In(JobStatus.FAILED, JobStatus.CANCELED, JobStatus.Aborted, JobStatus.Rolled_Back,
            JobStatus.Rolled_Back_Others_Failed, JobStatus.Failed_Rolling_Back);

        /// <summary>
        /// Collapses the job's statuses onto the dashboard's smaller set. PAUSED shows as Waiting,
        /// COMPLETED_WITH_WARNINGS shows as Completed, and Skipped shows as Failed.
        /// </summary>
        private TransferStatus ConvertToConnectTransferStatus(JobStatus status)
        {
            // For example, CANCELED and LIMITED have no case here, so they fall through to the
            // final return and appear on the dashboard as Failed.
            switch (status)
            {
                case JobStatus.None:
                case JobStatus.Waiting:
                case JobStatus.PAUSED:
                    return TransferStatus.Waiting;
                case JobStatus.Copy:
                    return TransferStatus.Copy;
                case JobStatus.Verification:
                    return TransferStatus.Verification;
                case JobStatus.Rolling_Back:
                    return TransferStatus.RollingBack;
                case JobStatus.Rolled_Back:
                    return TransferStatus.RolledBack;
                case JobStatus.Rolled_Back_Others_Failed:
                    return TransferStatus.RolledBackOthersFailed;
                case JobStatus.Failed_Rolling_Back:
                    return TransferStatus.FailedRollingBack;
                case JobStatus.Completed:
                case JobStatus.COMPLETED_WITH_WARNINGS:
                    return TransferStatus.Completed;
                case JobStatus.Aborted:
                    return TransferStatus.Aborted;
                case JobStatus.FAILED:
                case JobStatus.Skipped:
                    return TransferStatus.Failed;
            }
            // Any status not mapped above is reported to the dashboard as failed.
            return TransferStatus.Failed;
        }

        private bool _transferLogAvailable;
        /// <summary>
        /// Set once by CreateTransferLogAndEvent from whether TransferLog holds a path. The change
        /// event fires only when the value actually flips.
        /// </summary>
        public bool TransferLogAvailable
        {
            get { return _transferLogAvailable; }
            set
            {
                if (_transferLogAvailable != value)
                {
                    _transferLogAvailable = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Guards _processResults across indexing, result arrival, destination validation, status
        /// selection and log creation. Each of those takes it for its whole pass over the list.
        /// </summary>
        private readonly object _processResultsLock = new object();
        /// <summary>
        /// Guards only the check-and-set of _transferLogsCreated, so two concurrent callers cannot
        /// both produce the logs.
        /// </summary>
        private readonly object _transferLogsLock = new object();
        /// <summary>
        /// Once true it is never reset, so a job produces its logs and completion event at most
        /// once.
        /// </summary>
        private bool _transferLogsCreated;

        private string _finalDestinationRoot;
        /// <summary>
        /// Prefix for every destination path. IndexDestination joins relative paths to it by plain
        /// string concatenation, so the paths stored in ProcessList keep the value it had at
        /// indexing time, even if UpdateContentDate rewrites it later.
        /// </summary>
        public string FinalDestinationRoot
        {
            get { return this._finalDestinationRoot; }
            private set
            {
                if (_finalDestinationRoot != value)
                {
                    this._finalDestinationRoot = value;
                    NotifyPropertyChanged();
                }
            }
        }
        
        #endregion

        #region Constructor
        
        /// <summary>
        /// Only stores references and sets initial values. No file system or dashboard work happens
        /// here. WriteSpeed stays null until IndexDestination runs, and VerificationSpeed is not
        /// assigned here at all; it is left to callers through its public setter.
        /// </summary>
        public Transfer(
            ITransferGroup transferGroup,
            int index,
            Guid identifier,
            SourceNode sourceNode,
            DestinationNode destinationNode,
            string finalDestinationRoot,
            FileCopyInformation fileCopyInformation,
            IExecutionLog executionLog,
            List<ISidecarProcessor> sidecarProcessors,
            bool connectEnabled = false
            )
        {
            TransferGroup = transferGroup;
            Index = index;
            Identifier = identifier;
            SourceNode = sourceNode;
            DestinationNode = destinationNode;
            FinalDestinationRoot = finalDestinationRoot;
            _fileCopyInformation = fileCopyInformation;
            _iExecutionLog = executionLog;
            CreationTime = DateTime.Now;
            // The key map and the result list start empty. A job whose list is never filled keeps
            // ProcessList empty, which SetJobStatus reads as all-skipped.
            ProcessList = new Dictionary<long, string>();
            _processResults = new List<IProcessResult>();
            // Both reporters capture the SynchronizationContext of the constructing thread. Their
            // handlers therefore run on that context, for example a UI thread, whatever thread
            // does the copying.
            WriteProgress = new Progress<ByteProgress>((byteProgress) =>
            {
                HandleWriteProgressUpdates(byteProgress);
            });
            VerificationProgress = new Progress<ByteProgress>((byteProgress) =>
            {
                HandleVerificationProgressUpdates(byteProgress);
            });
            _sidecarProcessors = sidecarProcessors;
            // These setters run before _connectEnabled is assigned, so construction never contacts
            // the dashboard.
            this.CopyProgress = 0;
            this.ValidationProgress = 0;
            this.ProcessResultsCount = 0;
            this.Status = JobStatus.None;
            this.ContinueWithBrokenMediaFiles = true;
            this._connectEnabled = connectEnabled;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null until either a fatal exception reaches SetJobStatus or
        /// SetErrorDescriptionAndFailureReason finds a matching failure result.
        /// </summary>
        public string GetErrorDescription()
        {
            return _errorDescription;
        }

        /// <summary>
        /// TransferLog stays null until CreateTransferLogAndEvent runs with createLog set;
        /// TransferLogAvailable tells whether a path is there.
        /// </summary>
        public void OpenTransferLog()
        {
            FileFolderHelper.ShowFileInWindowsDefaultApplication(TransferLog);
        }

        /// <summary>
        /// Only the status changes. This method stops no copy work itself, and the status change is
        /// pushed to the dashboard like any other.
        /// </summary>
        public void Pauze()
        {
            this.Status = JobStatus.PAUSED;
        }

        /// <summary>
        /// A job in a failed or finished status keeps that status, yet the group is still asked to
        /// start. The return value is the group's answer, not this job's.
        /// </summary>
        public bool Start()
        {
            // Only new or paused jobs go back to waiting. The group is asked to start in every
            // case.
            if (this.Status.In(JobStatus.None, JobStatus.PAUSED))
                this.Status = JobStatus.Waiting;

            return TransferGroup.Start();
        }
        #endregion

        #region Non interface methods/functions
        
        /// <summary>
        /// When called from a property setter with no argument, CallerMemberName fills in that
        /// property's name. Calls from other members must pass the name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void InvokeDeletionEvent()
        {
            ExecutionEvent?.Invoke(this, new JobDeletionEventArgs());
        }

        /// <summary>
        /// Raised from CreateTransferLogAndEvent only for rolled-back jobs, as the last step after
        /// logs and alerts.
        /// </summary>
        private void InvokeExecutionEvent()
        {
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }

        private void InvokeRestartEvent()
        {
            ExecutionEvent?.Invoke(this, new JobEventArgs.JobRestartEventArgs());
        }

        public void StartProcessing()
        {
            // A transfer stopped while its group was starting it stays canceled.
            if (_finishing)
                return;

            // Processing starts in Verification status. Space for the bytes still to copy is
            // reserved on the destination before timing begins.
            this.Status = JobStatus.Verification;
            // The reservation is added to, not set, so every job started against the same node
            // object raises it by its own copy total. Skipped bytes are not reserved.
            this.DestinationNode.ReservedNumberOfBytesOnTheStorage += TotalBytesToProcess;
            // Timing restarts here, so ElapsedTime measures processing time and not the time spent
            // waiting after creation.
            _fileCopyInformation.Started = DateTime.Now;
            _iExecutionLog.Commence();
            // This call must come after the Verification status is set above, because the
            // ValidationProgress setter discards values in any other status.
            SetVerificationProgressAtStart();
        }

        /// <summary>
        /// Launches up to two external tools through custom URI schemes handed to
        /// ProcessHelper.StartProcess. Each block reads its settings again on every call, and the
        /// two blocks are checked independently, so both can launch for the same job.
        /// </summary>
        private void FirePostTransferIntegrations()
        {
            // Post-transfer tools start only after a clean completion, and never for MHL
            // destinations. Completed_with_warnings does not qualify.
            if (Status == JobStatus.Completed
                && SettingProvider.Instance.GetValue<bool>("FoolcatEnabled")
                && DestinationNode.Storage.StorageType != StorageType.MHL)
            {
                // The tool counts as installed only if its configured path is set and exists. The
                // launch itself uses the URI and not this path.
                var installLocation = SettingProvider.Instance.FoolcatInstallLocation;
                if (installLocation != null && File.Exists(installLocation))
                {
                    var destinations = SettingProvider.Instance.GetValue<string>("FoolcatDestinations");

                    if (string.IsNullOrEmpty(destinations)
                        #pragma warning disable CS0618
                        || FileFolderHelper.MatchesSearchPattern(FinalDestinationRoot, DestinationNode.Storage.Name, DestinationNode.Storage.VolumeName, NormalizeDestinationPatterns(destinations)))
                        #pragma warning restore CS0618
                    {
                        var reportLocation = SettingProvider.Instance.GetValue<string>("FoolcatReportLocation");

                        var reportName = SettingProvider.Instance.GetValue<string>("FoolcatReportName");
                        var description = SettingProvider.Instance.GetValue<string>("FoolcatReportDescription");

                        // Workflow variables in the report name and description are resolved from
                        // the source node's workflow, labels, creation time and content date.
                        reportName = WorkFlowHelper.ReplaceVariables(reportName,
                                    SourceNode.WorkFlow,
                                    SourceNode.CalculatedLabel,
                                    SourceNode.StandardLabel,
                                    SourceNode.CreationTime,
                                    SourceNode.ContentDate);
                        description = WorkFlowHelper.ReplaceVariables(description,
                                    SourceNode.WorkFlow,
                                    SourceNode.CalculatedLabel,
                                    SourceNode.StandardLabel,
                                    SourceNode.CreationTime,
                                    SourceNode.ContentDate);

                        // These values are put into the link without escaping, unlike the link
                        // built below.
                        var launchStringTemplate = $"foolcat://create?source={{0}}&destination={{1}}&name={{2}}&description={{3}}";
                        var launchString = string.Format(launchStringTemplate,
                            FinalDestinationRoot,
                            (!string.IsNullOrEmpty(reportLocation) ? reportLocation : Path.Combine(DestinationNode.Path, "Reports")),
                            reportName,
                            description);
                        // The full launch string is logged as built.
                        _logger.Info(launchString);

                        ProcessHelper.StartProcess(launchString, null);
                    }
                }
            }

            if (Status == JobStatus.Completed
                && SettingProvider.Instance.GetValue<bool>("CanisterEnabled")
                && DestinationNode.Storage.StorageType != StorageType.MHL)
            {
                var installLocation = SettingProvider.Instance.CanisterInstallLocation;
                if (installLocation != null && File.Exists(installLocation))
                {
                    var destinations = SettingProvider.Instance.GetValue<string>("CanisterDestinations");

                    // With no destination filter, only the first destination node starts the
                    // archive tool. Otherwise every matching destination starts it.
                    var shouldPost = string.IsNullOrEmpty(destinations)  // no filter: only first destination node
                        ? DestinationNode.Index == 0
                        #pragma warning disable CS0618
                        : FileFolderHelper.MatchesSearchPattern(FinalDestinationRoot, DestinationNode.Storage.Name, DestinationNode.Storage.VolumeName, NormalizeDestinationPatterns(destinations));
                        #pragma warning restore CS0618

                    if (shouldPost)
                    {
                        var tapename = SettingProvider.Instance.GetValue<string>("CanisterTapeName");
                        var createFolders = SettingProvider.Instance.GetValue<string>("CanisterCreateFolders");
                        // The key is built and escaped on every launch.
                        var integrationKey = Uri.EscapeDataString(Resources.Logic.IntegrationKeyBuilder.Build());

                        var template = "canister://addarchive?sources={0}&destinationtape={1}&destinationfolder={2}&integrationkey={3}";
                        // Every value is escaped with Uri.EscapeDataString, and null settings
                        // become empty strings; for example a tape name A&B is sent as A%26B.
                        // Because an escaped value cannot hold a raw ampersand, the first
                        // &integrationkey= in the uri is always the template's own, which the
                        // masking below relies on.
                        var uri = string.Format(template,
                            Uri.EscapeDataString(FinalDestinationRoot),
                            Uri.EscapeDataString(tapename ?? string.Empty),
                            Uri.EscapeDataString(createFolders ?? string.Empty),
                            integrationKey);

                        // The logged string is cut before the integration key, so the key is never
                        // written to the log.
                        var maskedKey = uri.Substring(0, uri.IndexOf("&integrationkey="));
                        _logger.Info(maskedKey);

                        ProcessHelper.StartProcess(uri, null);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a semicolon-separated filter into search patterns. For example " Shuttle ;
        /// D:\Media ; Arch*" becomes "Shuttle*;D:\Media;Arch*". Empty input comes back unchanged,
        /// and an empty entry stays empty, so "A;;B" gives "A*;;B*".
        /// </summary>
        private static string NormalizeDestinationPatterns(string patterns)
        {
            if (string.IsNullOrEmpty(patterns))
                return patterns;

            return string.Join(";", patterns.Split(';').Select(p =>
            {
                var trimmed = p.Trim();
                // A bare name gets a trailing wildcard, so "Shuttle" also matches "Shuttle2".
                // Entries that already contain a wildcard or a backslash are kept as given.
                if (trimmed.Length > 0 && !trimmed.Contains('*') && !trimmed.Contains('\\'))
                    return trimmed + "*";
                return trimmed;
            }));
        }

        /// <summary>
        /// Maps an end status to the source node's notification state. FAILED sets WARNINGS, while
        /// Aborted sets FAILED. Any other status, for example Rolled_Back or LIMITED, leaves the
        /// node's state as it was.
        /// </summary>
        private void SetSourceNodeStateToNotify(JobStatus status)
        {
            switch (status)
            {
                case JobStatus.FAILED:
                    SourceNode.StateToNotify = NodeNotifyingState.WARNINGS;
                    break;
                case JobStatus.Completed:
                case JobStatus.COMPLETED_WITH_WARNINGS:
                    SourceNode.StateToNotify = NodeNotifyingState.COMPLETED;
                    break;
                case JobStatus.Aborted:
                    SourceNode.StateToNotify = NodeNotifyingState.FAILED;
                    break;
            }
        }


        /// <summary>
        /// Rechecks the destination for results already recorded. Folder successes are checked for
        /// existence, file successes get a fresh post-transfer status, and some failures have their
        /// partial files deleted. The whole pass runs under _processResultsLock, so no result can
        /// arrive while the list is being rewritten.
        /// </summary>
        private void ValidateTransferOnDestination()
        {
            // Rejected files are gathered here and replaced only after the loop, because changing
            // _processResults while the foreach enumerates it would throw
            // InvalidOperationException.
            var postTransferFailures = new List<CopyFileResultSucces>();

            lock (_processResultsLock)
            {
                foreach (var processResult in _processResults)
                {
                    if (processResult is IProcessSucces)
                    {
                        if (processResult is CopyDirectoryResultSucces)
                        {
                            var destination = (processResult as CopyDirectoryResultSucces).Destination;
                            try
                            {
                                // Any exception while probing the folder is treated the same as a
                                // missing folder.
                                if (!Directory.Exists(destination))
                                    _iExecutionLog.LogMissingFolder(destination);
                            }
                            catch
                            {
                                _iExecutionLog.LogMissingFolder(destination);
                            }
                        }
                        else if (processResult is CopyFileResultSucces)
                        {
                            // The computed status is stored on the result itself, so it stays
                            // visible to anything that reads the result later.
                            var copyFileResult = processResult as CopyFileResultSucces;
                            // Status is checked between the job's creation time and now, both in
                            // UTC.
                            copyFileResult.FileStatus = IOLogic.GetPostTransferFileStatus(
                                copyFileResult.Destination,
                                copyFileResult.FileInformation,
                                copyFileResult.BytesProcessed,
                                CreationTime.ToUniversalTime(),
                                DateTime.UtcNow);

                            switch (copyFileResult.FileStatus)
                            {
                                case PostTransferFileStatus.MISSING:
                                    _iExecutionLog.LogMissingFile(copyFileResult.Destination);
                                    break;
                                case PostTransferFileStatus.MODIFIED:
                                    // Hidden files changed after copy are not reported as
                                    // modified.
                                    if (!copyFileResult.FileInformation.Hidden)
                                        _iExecutionLog.LogModifiedFile(copyFileResult.Destination);
                                    break;
                                case PostTransferFileStatus.REJECTED:
                                    // Only REJECTED changes the job's outcome; MISSING and
                                    // MODIFIED are logged for the warning alert and the result
                                    // stays a success.
                                    postTransferFailures.Add(copyFileResult);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else if (processResult is CopyFileResultFailure)
                    {
                        var copyFileResultFailure = processResult as CopyFileResultFailure;
                        // After the copy, failed files are deleted from the destination for
                        // configuration, unknown and syntax errors. In FullVerify without MHL,
                        // hash failures are deleted too.
                        if (copyFileResultFailure.Reason == CopyFileFailureReason.FailedOnConfiguration
                            || copyFileResultFailure.Reason == CopyFileFailureReason.OTHER
                            || copyFileResultFailure.Reason == CopyFileFailureReason.InvalidSyntax
                            || (TransferType == TransferType.FullVerify
                                && (copyFileResultFailure.Reason == CopyFileFailureReason.VERIFICATIONFAILED || copyFileResultFailure.Reason == CopyFileFailureReason.CHECKPOINTFAILED_HW)
                                && SourceNode.WorkFlow.MHLType == MHLType.None
                               )
                           )
                        {
                            try
                            {
                                // FILTERED and StorageError results, which carry an empty
                                // destination, are not in the list of reasons above and never
                                // reach this delete. The failure result stays in the list whatever
                                // the delete does.
                                this.DestinationNode.Storage.Delete(copyFileResultFailure.Destination);
                            }
                            catch (Exception ex)
                            {
                                var message = ex.Message;
                                // Nothing to do -> please do not change the failure status!
                            }
                        }
                    }
                }
                // Rejected successes are replaced in place by a size-mismatch failure that keeps
                // their hashes. Other code relies on the result order.
                foreach (var singleFailure in postTransferFailures)
                {
                    var idx = _processResults.IndexOf(singleFailure);
                    // Removing and inserting at the same index keeps every other result where it
                    // was.
                    _processResults.RemoveAt(idx);
                    // The new failure's constructor takes no hashes, so they are copied over from
                    // the replaced success right after the insert.
                    _processResults.Insert(idx, new CopyFileResultFailure(
                            singleFailure.FileInformation,
                            singleFailure.Destination,
                            singleFailure.BytesProcessed,
                            CopyFileFailureReason.InconsistentFileSize,
                            false,
                            "Verification Failed - Inconsistent File Size detected"
                        )
                    );
                    ((CopyFileResultBase)_processResults[idx]).HashValues = singleFailure.HashValues;
                }
            }
        }

        #endregion

        #region process handling

        /// <summary>
        /// Decides for each source entry whether it is copied or skipped, filling ProcessList with
        /// signed keys and adding up the byte totals that drive all progress figures. The
        /// destination's search pattern picks one of three walks. renameWithoutOriginalFileName and
        /// skipModificationDateCheck are only passed on to Storage.FileExists. Filtered and invalid
        /// entries become results directly, without going through AddProcessResult, so they do not
        /// raise ProcessResultsCount.
        /// </summary>
        public void IndexDestination(List<IProcess> sourceIndex, bool renameWithoutOriginalFileName, bool skipModificationDateCheck)
        {
            // firstFolder marks the first folder entry of the folder-aware walk. writeFolder and
            // writeMhl latch once something is found missing, which turns off further existence
            // checks in that walk.
            bool firstFolder = true;
            bool writeFolder = false;
            bool writeMhl = false;
            long totalFilesizeToCopy = 0;
            long totalFilesizeToSkip = 0;
            int idx;

            // check the source if empty -> TransferFailed
            if (sourceIndex.Count == 0)
            {
                // An empty source is recorded as a single source failure before anything is
                // queued.
                AddProcessResult(new CopyFileResultFailure(null, string.Empty, 0, CopyFileFailureReason.FailedOnSource, false, "Content of the source {" + SourceNode.DisplayLabel + "} does not contain any valid files.", -1));
                // The empty source result goes through AddProcessResult, so it counts and, with
                // ProcessList still empty, the count check there triggers Finish immediately.
                return;
            }

            // A null or empty pattern takes the last walk at the bottom of this method. Every
            // other pattern takes one of the two walks inside this branch.
            string skipString = this.DestinationNode.SearchPattern;
            if (skipString != null && skipString != string.Empty)
            {
                // A search pattern made only of NUL characters takes the folder-aware walk. Any
                // other non-empty pattern takes the file-only walk below, which never queues
                // folders.
                if (skipString.TrimEnd('\0') == string.Empty)
                {
                    for (idx = 0; idx < sourceIndex.Count; idx++)
                    {
                        if (sourceIndex[idx] is ProcessFolder)
                        {
                            ProcessFolder singleFolder = (ProcessFolder)sourceIndex[idx];
                            if (firstFolder)
                            {
                                // The assignment inside the condition is intended: writeFolder
                                // records whether this top folder is missing on the destination.
                                // While it stays true, every later folder and file is queued
                                // without checking existence.
                                if (writeFolder = !this.DestinationNode.Storage.DirectoryExists(FinalDestinationRoot + singleFolder.RelativePath))
                                {
                                    try
                                    {
                                        ProcessList.Add(singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                                        singleFolder.IncrementProcessCount();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A duplicate index makes Dictionary.Add throw. The first
                                        // entry is kept, the folder's process count is not raised
                                        // because the throw comes first, and the clash goes to
                                        // Sentry and the log.
                                        string value;
                                        ProcessList.TryGetValue(singleFolder.Index, out value);
                                        SentrySdk.CaptureException(ex);
                                        _logger.Error($"Key {singleFolder.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFolder.RelativePath}");
                                    }
                                }
                                else
                                {
                                    // Keys in ProcessList are signed. A positive index means the
                                    // item will be processed; the negated index means it already
                                    // exists and is skipped. SetJobStatus relies on "all keys
                                    // negative" to detect that nothing was copied.
                                    ProcessList.Add(-singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                                }

                                firstFolder = false;
                            }
                            else
                            {
                                // Under a missing parent, every later folder is queued for
                                // creation without touching the destination. writeFolder is set
                                // again only when a folder exists check runs.
                                if (writeFolder)
                                {
                                    try
                                    {
                                        ProcessList.Add(singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                                        singleFolder.IncrementProcessCount();
                                    }
                                    catch (Exception ex)
                                    {
                                        string value;
                                        ProcessList.TryGetValue(singleFolder.Index, out value);
                                        SentrySdk.CaptureException(ex);
                                        _logger.Error($"Key {singleFolder.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFolder.RelativePath}");
                                    }

                                    // The continue skips the existence check, so once a missing
                                    // folder is found the folder-aware walk never queries the
                                    // destination for folders again.
                                    continue;
                                }

                                // For example, with index order A, A\B, A\C where A exists and A\B
                                // does not, A gets a negative key, A\B sets writeFolder, and A\C
                                // is then queued unchecked even though it is not under A\B.
                                if (writeFolder = !this.DestinationNode.Storage.DirectoryExists(FinalDestinationRoot + singleFolder.RelativePath))
                                {
                                    try
                                    {
                                        ProcessList.Add(singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                                        singleFolder.IncrementProcessCount();
                                    }
                                    catch (Exception ex)
                                    {
                                        string value;
                                        ProcessList.TryGetValue(singleFolder.Index, out value);
                                        SentrySdk.CaptureException(ex);
                                        _logger.Error($"Key {singleFolder.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFolder.RelativePath}");
                                    }
                                    continue;
                                }

                                try
                                {
                                    // Clashes on negated keys are only logged, not sent to Sentry
                                    // as clashes on positive keys are.
                                    ProcessList.Add(-singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                                }
                                catch (Exception)
                                {
                                    string value;
                                    ProcessList.TryGetValue(-singleFolder.Index, out value);
                                    _logger.Error($"Key {-singleFolder.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFolder.RelativePath}");
                                }
                            }
                        }
                        else if (sourceIndex[idx] is ProcessFile)
                        {
                            ProcessFile singleFile = (ProcessFile)sourceIndex[idx];
                            // FileExists takes the destination by ref and may rewrite it, for
                            // example to a renamed target, and the possibly rewritten path is what
                            // gets stored.
                            var destination = FinalDestinationRoot + singleFile.RenamedRelativePath;

                            // Zero-byte files are not queued for MHL destinations. They are only
                            // logged as filtered, and their size does not count as skipped.
                            if (singleFile.FileInformation.Size == 0 && this.DestinationNode.Storage.StorageType == StorageType.MHL)
                            {
                                _iExecutionLog.LogFilteredFile(singleFile.FileInformation.FullPath, 0, singleFile.FileInformation.Hidden);
                                continue;
                            }

                            // Short-circuit order matters. Once writeFolder or writeMhl is true,
                            // FileExists is no longer called and every remaining file is queued
                            // for copy. writeMhl latches on the first missing file.
                            if (
                                writeFolder ||
                                writeMhl ||
                                (writeMhl = !this.DestinationNode.Storage.FileExists(singleFile.FileInformation, renameWithoutOriginalFileName, ref destination, skipModificationDateCheck))
                               )
                            {
                                try
                                {
                                    // The order inside the try matters. If Add throws, neither the
                                    // process count nor the copy total is raised for this file.
                                    ProcessList.Add(singleFile.Index, destination);
                                    singleFile.IncrementProcessCount();
                                    totalFilesizeToCopy += singleFile.FileInformation.Size;
                                }
                                catch (Exception ex)
                                {
                                    string value;
                                    ProcessList.TryGetValue(singleFile.Index, out value);
                                    SentrySdk.CaptureException(ex);
                                    _logger.Error($"Key {singleFile.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFile.RelativePath}");
                                }
                            }
                            else
                            {
                                try
                                {
                                    ProcessList.Add(-singleFile.Index, destination);
                                }
                                catch (Exception)
                                {
                                    string value;
                                    ProcessList.TryGetValue(-singleFile.Index, out value);
                                    _logger.Error($"Key {-singleFile.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFile.RelativePath}");
                                }

                                // Skipped bytes count toward progress, are logged as existing on
                                // the destination, and are added to the event-log statistics.
                                totalFilesizeToSkip += singleFile.FileInformation.Size;    
                                _iExecutionLog.LogSkippedExisting(singleFile.FileInformation.FullPath, singleFile.FileInformation.Hidden, singleFile.FileInformation.CreationTimeUtc, singleFile.FileInformation.LastWriteTimeUtc, destination, singleFile.FileInformation.Size);
                                _fileCopyInformation.ProcessingSkipped(singleFile.FileInformation.Size);
                            }
                        }
                        else if (sourceIndex[idx] is ProcessFilteredFile)
                        {
                            // Filtered entries become failure results right away, flagged as on
                            // the source, so the log lists them and SetJobStatus can tell them
                            // apart from real failures.
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyFileResultFailure(
                                        (sourceIndex[idx] as ProcessFilteredFile).FileInformation, string.Empty, 0, CopyFileFailureReason.FILTERED, true, "")
                                    );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessFilteredFolder)
                        {
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyDirectoryResultFailure(
                                    (sourceIndex[idx] as ProcessFilteredFolder).DirectoryInformation, string.Empty, CopyDirectoryFailureReason.FILTERED, "")
                                    );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessInvalidFolder)
                        {
                            var processInvalidFolder = sourceIndex[idx] as ProcessInvalidFolder;
                            // Do NOT REMOVE, fatal exception does not work!
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyDirectoryResultFailure(
                                    null, 
                                    string.Empty, 
                                    CopyDirectoryFailureReason.OTHER, 
                                    processInvalidFolder.ErrorMessage)
                                    {
                                        Source = processInvalidFolder.Path
                                    }
                                );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessInvalidFile)
                        {
                            var processInvalidFile = sourceIndex[idx] as ProcessInvalidFile;
                            // Do NOT REMOVE, fatal exception does not work!
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyFileResultFailure(
                                    null, 
                                    string.Empty, 
                                    0, 
                                    CopyFileFailureReason.StorageError, 
                                    true, 
                                    processInvalidFile.ErrorMessage)
                                    {
                                        Source = processInvalidFile.Path
                                    }
                                );
                            }
                        }
                    }
                }
                else
                {
                    // This walk never queues or checks folders. Each file is checked on its own,
                    // with no latch, so one missing file does not force the rest to be copied.
                    for (idx = 0; idx < sourceIndex.Count; idx++)
                    {
                        if (sourceIndex[idx] is ProcessFile)
                        {
                            ProcessFile singleFile = (ProcessFile)sourceIndex[idx];

                            if (singleFile.FileInformation.Size == 0 && this.DestinationNode.Storage.StorageType == StorageType.MHL)
                            {
                                _iExecutionLog.LogFilteredFile(singleFile.FileInformation.FullPath, 0, singleFile.FileInformation.Hidden);
                                continue;
                            }
                            
                            var destination = FinalDestinationRoot + singleFile.RenamedRelativePath;
                            // An existing file gets the negated key and its size counts as
                            // skipped, and the continue keeps it out of the copy total.
                            if (this.DestinationNode.Storage.FileExists(singleFile.FileInformation, renameWithoutOriginalFileName, ref destination, skipModificationDateCheck))
                            {
                                try
                                {
                                    ProcessList.Add(-singleFile.Index, destination);
                                }
                                catch (Exception)
                                {
                                    string value;
                                    ProcessList.TryGetValue(-singleFile.Index, out value);
                                    _logger.Error($"Key {-singleFile.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFile.RelativePath}");
                                }

                                totalFilesizeToSkip += singleFile.FileInformation.Size;
                                _iExecutionLog.LogSkippedExisting(singleFile.FileInformation.FullPath, singleFile.FileInformation.Hidden, singleFile.FileInformation.CreationTimeUtc, singleFile.FileInformation.LastWriteTimeUtc, destination, singleFile.FileInformation.Size);
                                _fileCopyInformation.ProcessingSkipped(singleFile.FileInformation.Size);
                                continue;
                            }

                            try
                            {
                                ProcessList.Add(singleFile.Index, destination);
                                singleFile.IncrementProcessCount();

                            }
                            catch (Exception ex)
                            {
                                string value;
                                ProcessList.TryGetValue(singleFile.Index, out value);
                                SentrySdk.CaptureException(ex);
                                _logger.Error($"Key {singleFile.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFile.RelativePath}");
                            }

                            totalFilesizeToCopy += singleFile.FileInformation.Size;
                        }
                        else if (sourceIndex[idx] is ProcessFilteredFile)
                        {
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyFileResultFailure(
                                        (sourceIndex[idx] as ProcessFilteredFile).FileInformation, string.Empty, 0, CopyFileFailureReason.FILTERED, true, "")
                                    );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessFilteredFolder)
                        {
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyDirectoryResultFailure(
                                    (sourceIndex[idx] as ProcessFilteredFolder).DirectoryInformation, string.Empty, CopyDirectoryFailureReason.FILTERED, "")
                                    );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessInvalidFolder)
                        {
                            var processInvalidFolder = sourceIndex[idx] as ProcessInvalidFolder;
                            // Do NOT REMOVE, fatal exception does not work!
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyDirectoryResultFailure(
                                    null,
                                    string.Empty,
                                    CopyDirectoryFailureReason.OTHER,
                                    processInvalidFolder.ErrorMessage)
                                    {
                                        Source = processInvalidFolder.Path
                                    }
                                );
                            }
                        }
                        else if (sourceIndex[idx] is ProcessInvalidFile)
                        {
                            var processInvalidFile = sourceIndex[idx] as ProcessInvalidFile;
                            // Do NOT REMOVE, fatal exception does not work!
                            lock (_processResultsLock)
                            {
                                _processResults.Add(new CopyFileResultFailure(
                                    null,
                                    string.Empty,
                                    0,
                                    CopyFileFailureReason.StorageError,
                                    true,
                                    processInvalidFile.ErrorMessage)
                                    {
                                        Source = processInvalidFile.Path
                                    }
                                );
                            }
                        }
                    }
                }
            }
            else
            {
                // With no search pattern, duplicate indexes are not caught for folders or queued
                // files. ProcessList.Add throws, and the exception leaves this method.
                for (idx = 0; idx < sourceIndex.Count; idx++)
                {
                    if (sourceIndex[idx] is ProcessFolder)
                    {
                        ProcessFolder singleFolder = (ProcessFolder)sourceIndex[idx];

                        // Every folder is checked on its own here. Whether a folder exists decides
                        // only that folder's key, and files below are checked one by one whatever
                        // their parent's state.
                        if (writeFolder = !this.DestinationNode.Storage.DirectoryExists(FinalDestinationRoot + singleFolder.RelativePath))
                        {
                            ProcessList.Add(singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);

                            singleFolder.IncrementProcessCount();

                            continue;
                        }

                        ProcessList.Add(-singleFolder.Index, FinalDestinationRoot + singleFolder.RelativePath);
                    }
                    else if (sourceIndex[idx] is ProcessFile)
                    {
                        ProcessFile singleFile = (ProcessFile)sourceIndex[idx];
                        var destination = FinalDestinationRoot + singleFile.RenamedRelativePath;

                        if (singleFile.FileInformation.Size == 0 && this.DestinationNode.Storage.StorageType == StorageType.MHL)
                        {
                            _iExecutionLog.LogFilteredFile(singleFile.FileInformation.FullPath, 0, singleFile.FileInformation.Hidden);
                            continue;
                        }

                        // Unlike the branch above, writeMhl is reassigned for each file here, and
                        // nothing in this loop reads it.
                        if (writeMhl = !this.DestinationNode.Storage.FileExists(singleFile.FileInformation, renameWithoutOriginalFileName, ref destination, skipModificationDateCheck))
                        {
                            // Unlike the other walks, this Add is not wrapped, so a duplicate
                            // index here leaves the method before the totals are stored.
                            ProcessList.Add(singleFile.Index, destination);

                            singleFile.IncrementProcessCount();

                            totalFilesizeToCopy += singleFile.FileInformation.Size;
                        }
                        else
                        {
                            try
                            {
                                ProcessList.Add(-singleFile.Index, destination);
                            }
                            catch (Exception)
                            {
                                string value;
                                ProcessList.TryGetValue(-singleFile.Index, out value);
                                _logger.Error($"Key {-singleFile.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot + singleFile.RelativePath}");
                            }

                            totalFilesizeToSkip += singleFile.FileInformation.Size;
                            _iExecutionLog.LogSkippedExisting(singleFile.FileInformation.FullPath, singleFile.FileInformation.Hidden, singleFile.FileInformation.CreationTimeUtc, singleFile.FileInformation.LastWriteTimeUtc, destination, singleFile.FileInformation.Size);
                            _fileCopyInformation.ProcessingSkipped(singleFile.FileInformation.Size);
                        }
                    }
                    else if (sourceIndex[idx] is ProcessFilteredFile)
                    {
                        lock (_processResultsLock)
                        {
                            _processResults.Add(new CopyFileResultFailure(
                                    (sourceIndex[idx] as ProcessFilteredFile).FileInformation, string.Empty, 0, CopyFileFailureReason.FILTERED, true, "")
                                );
                        }
                    }
                    else if (sourceIndex[idx] is ProcessFilteredFolder)
                    {
                        lock (_processResultsLock)
                        {
                            _processResults.Add(new CopyDirectoryResultFailure(
                                (sourceIndex[idx] as ProcessFilteredFolder).DirectoryInformation, string.Empty, CopyDirectoryFailureReason.FILTERED, "")
                                );
                        }
                    }
                    else if (sourceIndex[idx] is ProcessInvalidFolder)
                    {
                        var processInvalidFolder = sourceIndex[idx] as ProcessInvalidFolder;
                        // Do NOT REMOVE, fatal exception does not work!
                        lock (_processResultsLock)
                        {
                            _processResults.Add(new CopyDirectoryResultFailure(
                                null,
                                string.Empty,
                                CopyDirectoryFailureReason.OTHER,
                                processInvalidFolder.ErrorMessage)
                                {
                                    Source = processInvalidFolder.Path
                                }
                            );
                        }
                    }
                    else if (sourceIndex[idx] is ProcessInvalidFile)
                    {
                        var processInvalidFile = sourceIndex[idx] as ProcessInvalidFile;
                        lock (_processResultsLock)
                        {
                            _processResults.Add(new CopyFileResultFailure(
                                null,
                                string.Empty,
                                0,
                                CopyFileFailureReason.StorageError,
                                true,
                                processInvalidFile.ErrorMessage)
                                {
                                    Source = processInvalidFile.Path
                                }
                            );
                        }
                    }
                }
            }

            // The totals feed every percentage and remaining-time figure. For example, 6 GB to
            // copy and 4 GB skipped gives a dashboard total of 10 GB. Progress then starts at 4
            // GB, so the dashboard shows 40% before any byte is written.
            TotalBytesToProcess = totalFilesizeToCopy;
            TotalBytesToSkip = totalFilesizeToSkip;
            // Speed is sized by the bytes still to copy only. Skipped bytes never pass through it.
            WriteSpeed = new Speed(totalFilesizeToCopy);

            // Sends the starting point to the dashboard. For example, 6 GB to copy with 4 GB
            // skipped sends a total of 10 GB with 4 GB done, since nothing has been written yet.
            if (_connectEnabled)
            {
                ConnectController.Instance.UpdateTransfer(
                    Identifier,
                    DestinationNode.Storage.GetRelativePathFromRoot(DestinationNode.Path).Trim('\\'),
                    (TotalBytesToProcess + TotalBytesToSkip),
                    (CurrentBytesTransferred + TotalBytesToSkip),
                    CurrentWriteSpeed,
                    (long)(ExpectedTimeRemaining.TotalSeconds),
                    ConvertToConnectTransferStatus(this.Status));
            }
        }

        /// <summary>
        /// Writes the job's execution log and raises the completion event. Per-file lines come
        /// first, then folder failures, then queued files that got no result, then the canceled
        /// mark, and only then is the log finished. Status must already hold the final value,
        /// because it goes into the log, the statistics and the choice of alerts.
        /// </summary>
        private void CreateTransferLogAndEvent(bool canceled = false, bool createLog = true)
        {
            // Logs and the completion event are produced at most once per job, even if several
            // paths call this method concurrently.
            lock (_transferLogsLock)
            {
                if (_transferLogsCreated)
                    return;

                _transferLogsCreated = true;
            }

            // The result list is read in arrival order under the lock. The casts in the foreach
            // headers hold because each Where filters to that type first.
            lock (_processResultsLock)
            {
                // first the completed pairs
                foreach (CopyFileResultBase cfrb in _processResults.Where((pr) => { return (pr is CopyFileResultBase); }))
                {
                    // A success result holds both source and destination, so one log line covers
                    // the pair.
                    if (cfrb is CopyFileResultSucces) // always a pair
                    {
                        _iExecutionLog.LogFileExecutionSuccess(
                            cfrb.Source,
                            cfrb.FileInformation.Hidden,
                            cfrb.FileInformation.CreationTimeUtc,
                            cfrb.FileInformation.LastWriteTimeUtc,
                            (cfrb.Destination),
                            cfrb.BytesProcessed,
                            cfrb.HashValues
                            );

                        _fileCopyInformation.ProcessingSuccess(cfrb.FileInformation.Extension, cfrb.BytesProcessed);
                    }
                    else if (cfrb is CopyFileResultFailure)
                    {
                        var cfrf = cfrb as CopyFileResultFailure;
                        // Reasons are grouped into log kinds. The warning, verification and
                        // default groups also count as failures in the statistics, while FILTERED
                        // and the not-transferred group are logged only.
                        switch (cfrf.Reason)
                        {
                            case CopyFileFailureReason.OTHER:
                            case CopyFileFailureReason.FunctionFailed:
                            case CopyFileFailureReason.InsufficientMemory:
                            case CopyFileFailureReason.InvalidSyntax:
                            case CopyFileFailureReason.FailedMHLLocation:
                            case CopyFileFailureReason.ExceededMaximumPathLength:
                            case CopyFileFailureReason.StorageError:
                            case CopyFileFailureReason.DriveReadOnly:
                                _iExecutionLog.LogFileTransferWarning(
                                    cfrb.Source,
                                    cfrb.FileInformation.Hidden,
                                    cfrb.FileInformation.CreationTimeUtc,
                                    cfrb.FileInformation.LastWriteTimeUtc,
                                    (cfrb.Destination),
                                    cfrb.BytesProcessed,
                                    cfrb.HashValues,
                                    cfrf.Reason,
                                    cfrf.Message
                                    );

                                _fileCopyInformation.ProcessingFailure(cfrf.ErrorNumber, cfrf.FailedOnSource, true, cfrf.Message);

                                break;
                            case CopyFileFailureReason.FILTERED:
                                _iExecutionLog.LogFilteredFile(
                                    cfrf.Source,
                                    cfrf.FileInformation.Size,
                                    cfrb.FileInformation.Hidden                                    
                                    );
                                break;
                            case CopyFileFailureReason.VERIFICATIONFAILED:
                            case CopyFileFailureReason.CHECKPOINTFAILED_HW:
                            case CopyFileFailureReason.InconsistentFileSize:
                                // In Verify mode a mismatch flagged as on the source is logged as
                                // a verification failure; any other mismatch is logged as a
                                // verification warning.
                                if (TransferType == TransferType.Verify && cfrf.FailedOnSource)
                                {
                                    _iExecutionLog.LogFileVerificationFailure(
                                        cfrb.Source,
                                        cfrb.FileInformation.Hidden,
                                        cfrb.FileInformation.CreationTimeUtc,
                                        cfrb.FileInformation.LastWriteTimeUtc,
                                        (cfrb.Destination),
                                        cfrb.BytesProcessed,
                                        cfrb.HashValues,
                                        cfrf.Reason,
                                        cfrf.Message
                                        );
                                }
                                else
                                {
                                    _iExecutionLog.LogFileVerificationWarning(
                                        cfrb.Source,
                                        cfrb.FileInformation.Hidden,
                                        cfrb.FileInformation.CreationTimeUtc,
                                        cfrb.FileInformation.LastWriteTimeUtc,
                                        (cfrb.Destination),
                                        cfrb.BytesProcessed,
                                        cfrb.HashValues,
                                        cfrf.Reason,
                                        cfrf.Message
                                        );
                                }

                                _fileCopyInformation.ProcessingFailure(cfrf.ErrorNumber, cfrf.FailedOnSource, true, cfrf.Message);

                                break;
                            case CopyFileFailureReason.FailedOnConfiguration:
                            case CopyFileFailureReason.MediaMissing:
                            case CopyFileFailureReason.LIMITED:
                                // Not-transferred lines use the file's full path and size from
                                // FileInformation, not the result's Source.
                                _iExecutionLog.LogNotTransferred(
                                        cfrf.FileInformation.FullPath,
                                        cfrf.FileInformation.Size,
                                        cfrf.FileInformation.Hidden,
                                        cfrf.Destination
                                    );
                                break;
                            // Any reason not listed above is logged as a transfer failure and
                            // counted as one.
                            default:
                                _iExecutionLog.LogFileTransferFailure(
                                        cfrb.Source,
                                        cfrb.FileInformation.Hidden,
                                        cfrb.FileInformation.CreationTimeUtc,
                                        cfrb.FileInformation.LastWriteTimeUtc,
                                        (cfrb.Destination),
                                        cfrb.BytesProcessed,
                                        cfrb.HashValues,
                                        cfrf.Reason,
                                        cfrf.Message
                                        );

                                _fileCopyInformation.ProcessingFailure(cfrf.ErrorNumber, cfrf.FailedOnSource, true, cfrf.Message);

                                break;
                        }
                    }
                }

                // next the not transferred directories
                foreach (CopyDirectoryResultFailure cdrf in _processResults.Where((pr) => { return (pr is CopyDirectoryResultFailure); }))
                {
                    // Filtered folders are only logged. Any other folder failure is logged as
                    // skipped with StorageError and counted as a failure not on the source.
                    if (cdrf.Reason == CopyDirectoryFailureReason.FILTERED)
                    {
                        _iExecutionLog.LogFilteredFolder(cdrf.Source);
                    }
                    else
                    {
                        _iExecutionLog.LogSkipped(cdrf.Source, false, CopyFileFailureReason.StorageError, cdrf.Message);
                        _fileCopyInformation.ProcessingFailure(cdrf.ErrorNumber, false, false, cdrf.Message);
                    }
                }

                // remaining aren't transferred
                if (Status != JobStatus.Completed)
                {
                    // Walks the group's shared queue and logs every file whose full path matches
                    // no file result. Matching is by source path only, and each queued file is
                    // compared with the whole result list.
                    foreach (ProcessFile unHandledProcess in TransferGroup.ProcessQueue.Where((process) => 
                    {
                        var processFile = process as ProcessFile;
                        return (processFile != null 
                            && !_processResults.Where((pr)=> { return (pr as CopyFileResultBase)?.FileInformation != null;}).Any((cfrb) => { return (cfrb as CopyFileResultBase).FileInformation.FullPath == processFile.FileInformation.FullPath; })); 
                    }))
                    {
                        // Path.Combine drops the first part when the second part starts with a
                        // separator, so the leading separator is trimmed from the relative path
                        // first.
                        _iExecutionLog.LogNotTransferred(unHandledProcess.FileInformation.FullPath, unHandledProcess.FileInformation.Size, unHandledProcess.FileInformation.Hidden, Path.Combine(this.FinalDestinationRoot, unHandledProcess.RenamedRelativePath.TrimStart(Path.DirectorySeparatorChar)));
                    }
                }
            }
            // The canceled mark is written after the per-file lines and before the log is
            // finished, so it appears in the finished log.
            if (canceled)
            {
                _iExecutionLog.LogCanceled();
            }
            if (createLog)
            {
                // Finish receives the final status and returns a map of produced log paths keyed
                // by kind.
                var logs = _iExecutionLog.Finish(
                    FinalDestinationRoot,
                    this.TransferGroup.GetAscMhlScopesOnSource(),
                    this.TransferGroup.Clips,
                    Status);

                // A kind missing from the map leaves its variable null, so a missing TransferLog
                // entry makes TransferLogAvailable false below.
                logs.TryGetValue("TransferLog", out string transferLog);
                TransferLog = transferLog;
                logs.TryGetValue("JsonLog", out string jsonLog);
                // The chained assignment stores the same path in both the property and the
                // statistics record.
                TransferLogJson = _fileCopyInformation.TransferLogJsonPath = jsonLog;
                logs.TryGetValue("MhlLog", out string mhlPath);
                _fileCopyInformation.MhlPath = mhlPath;
            }

            // Runs even when createLog is false, in which case it reflects whatever TransferLog
            // already held.
            TransferLogAvailable = !string.IsNullOrEmpty(TransferLog);

            // Snapshot taken for the completion event: status name, remaining seconds and
            // verification percent as they are at this moment.
            _fileCopyInformation.FinalState = Status.ToString();
            _fileCopyInformation.SecondsRemaining = ExpectedTimeRemaining.TotalSeconds;
            _fileCopyInformation.VerificationProgress = (decimal)ValidationProgress;
            _fileCopyInformation.DestinationPath = this.FinalDestinationRoot;
            _fileCopyInformation.SourcePaths = this.SourceNode.Paths;

            // Raised once per job, as the surrounding once-only guard ensures.
            EventLogsProvider.Instance.FileCopyCompleted(_fileCopyInformation);

            // Changed-file warnings are not shown for failed jobs.
            if (Status != JobStatus.FAILED)
                GetWarningLogAndShowAlert();

            // For rolled-back jobs the execution event is raised, so listeners are told the job
            // ended without copying.
            if (Status.In(JobStatus.Rolled_Back, JobStatus.Rolled_Back_Others_Failed))
            {
                InvokeExecutionEvent();
            }
        }

        /// <summary>
        /// Asks the execution log for its warning log and counts, and turns them into one alert.
        /// The counts are the missing folders, missing files and modified files recorded earlier by
        /// ValidateTransferOnDestination.
        /// </summary>
        private void GetWarningLogAndShowAlert()
        {
            var warningLog = _iExecutionLog.GetWarningLog(out var missingFolders, out var missingFiles, out var modifiedFiles);
            // A null warning log means no warnings were recorded, and no alert is shown.
            if (warningLog != null)
            {
                string alertstring = null;
                string alertMessage = null;
                // The title follows a priority order. Modified files set it first, missing files
                // either set it or add a Missing / prefix, and missing folders are used only when
                // no file problem set a title. For example, two modified and three missing files
                // give "Missing / Modified files detected".
                if (modifiedFiles > 0)
                {
                    alertstring = "Modified files detected";
                    alertMessage = $"Detected {modifiedFiles} modified file(s) in {FinalDestinationRoot}. Did you edit them?\r\n";
                }
                if (missingFiles > 0)
                {
                    if (string.IsNullOrEmpty(alertstring))
                    {
                        alertstring = "Missing files detected";
                        alertMessage += $"Cannot locate {missingFiles} file(s) in {FinalDestinationRoot}. Did you move or rename them?\r\n";
                    }
                    else
                    {
                        alertstring = "Missing / " + alertstring;
                    }
                }
                if (missingFolders > 0 && string.IsNullOrEmpty(alertstring))
                {
                    alertstring = "Missing folders detected";
                    alertMessage += $"Cannot locate {missingFolders} folder(s) in {FinalDestinationRoot}. Did you move or rename them?\r\n";
                }


                // The first choice opens the warning log in the default application; the second
                // carries no action.
                Action showReport = () => FileFolderHelper.ShowFileInWindowsDefaultApplication(warningLog);

                LANRINIAAlertProvider.Instance.ShowAlert(
                    this,
                    alertstring,
                    alertMessage,
                    new Tuple<string, bool, Action, bool>[]
                    {
                        new Tuple<string, bool, Action, bool>( "No, show me...", false, showReport, true),
                        new Tuple<string, bool, Action, bool>( "Yes, I did", true, null, true)
                    }
                );
            }
        }

        /// <summary>
        /// Chooses the job's final status. A passed exception always means FAILED with the
        /// FatalException reason and the exception's message. Otherwise the results are tested
        /// under _processResultsLock in a fixed order, and the Status setter then notifies
        /// listeners and the dashboard.
        /// </summary>
        private void SetJobStatus(Exception exception)
        {
            lock (_processResultsLock)
            {
                // The exception path skips every result test, including the LIMITED override at
                // the end.
                if (exception != null)
                {
                    this.FailureReason = TransferJobFailureReason.FatalException;
                    this._errorDescription = exception.Message;
                    this.Status = JobStatus.FAILED;
                }
                else
                {
                    // Status rules are checked in priority order, and the first match wins.
                    // Reordering these branches changes the outcome for results that mix reasons.
                    if (!_processResults.Any((result) => { return (result is IProcessSucces); }))
                    {
                        // No success and every entry already on the destination counts as rolled
                        // back, not failed. This also holds when ProcessList is empty, because
                        // All() on an empty set is true.
                        if (ProcessList.All(kvp => kvp.Key < 0))
                        {
                            // Rolled_Back reaches CreateTransferLogAndEvent's execution event, so
                            // listeners learn that the job ended without copying.
                            this.Status = JobStatus.Rolled_Back;
                        }
                        else if (_processResults.Where((result) => { return (result is CopyFileResultFailure); }).Any((result) => { return (result as CopyFileResultFailure).Reason == CopyFileFailureReason.MediaMissing; }))
                        {
                            this.Status = JobStatus.COMPLETED_WITH_WARNINGS;
                        }
                        else
                        {                            
                            SetErrorDescriptionAndFailureReason();
                            this.Status = JobStatus.FAILED;                            
                        }
                    }
                    else if (_processResults.All((result) => { return (result is IProcessSucces); }))
                    {
                        // All() is also true for an empty list, but that case is taken by the
                        // first branch, since an empty list has no success.
                        this.Status = JobStatus.Completed;
                    }
                    else if (_processResults.Where((result) => { return (result is CopyFileResultFailure); }).Any((result) => { return (result as CopyFileResultFailure).Reason == CopyFileFailureReason.MediaMissing; }))
                    {
                        this.Status = JobStatus.COMPLETED_WITH_WARNINGS;
                    }
                    else if (_processResults.Any((result) => { return (result is CopyDirectoryResultFailure && (result as CopyDirectoryResultFailure).Reason == CopyDirectoryFailureReason.FailedMHL); }))
                    {
                        // A failed MHL folder fails the job even when files succeeded.
                        SetErrorDescriptionAndFailureReason();
                        this.Status = JobStatus.FAILED;
                    }
                    else if (_processResults.Where((result) => { return (result is CopyFileResultFailure); }).Any((result) => { return (result as CopyFileResultFailure).Reason == CopyFileFailureReason.VERIFICATIONFAILED || (result as CopyFileResultFailure).Reason == CopyFileFailureReason.CHECKPOINTFAILED_HW; }))
                    {
                        // In FullVerify, a hash mismatch aborts the job instead of failing it.
                        if (TransferType == TransferType.FullVerify)
                        {
                            this.Status = JobStatus.Aborted;
                        }
                        else
                        {
                            SetErrorDescriptionAndFailureReason();
                            this.Status = JobStatus.FAILED;
                        }
                    }
                    else if (_processResults.Where((result) => { return (result is CopyFileResultFailure); }).Any((result) => { return (result as CopyFileResultFailure).Reason == CopyFileFailureReason.InvalidSyntax; }))
                    {
                        SetErrorDescriptionAndFailureReason();
                        this.Status = JobStatus.FAILED;
                    }
                    else if (_processResults.Where((result) => { return (result is CopyFileResultFailure); }).Any((result) => { return (result as CopyFileResultFailure).Reason == CopyFileFailureReason.OTHER && (result as CopyFileResultFailure).FailedOnSource == true; }))
                    {
                        // A generic failure on the source aborts rather than fails.
                        this.Status = JobStatus.Aborted;
                    }
                    else if (_processResults.Where((result) => { return (result is IProcessFailure); }).Count() == _processResults.Where((result) => { return (result is CopyFileResultFailure && (result as CopyFileResultFailure).Reason == CopyFileFailureReason.FILTERED || result is CopyDirectoryResultFailure && (result as CopyDirectoryResultFailure).Reason == CopyDirectoryFailureReason.FILTERED); }).Count())
                    {
                        // && binds tighter than ||, so the filter counts filtered files or
                        // filtered folders. For example, 5 successes and 1 filtered file give 1
                        // failure and 1 filtered, and the job counts as Completed.
                        this.Status = JobStatus.Completed;
                    }
                    else
                    {
                        // Any other mix, for example a success next to a DriveReadOnly failure,
                        // ends as Aborted.
                        this.Status = JobStatus.Aborted;
                    }

                    // Files left at the transfer limit of one GB mode, and nothing else failed.
                    if (_processResults.Any(result => result is CopyFileResultFailure { Reason: CopyFileFailureReason.LIMITED })
                        && _processResults.OfType<IProcessFailure>().All(result => result is CopyFileResultFailure { Reason: CopyFileFailureReason.LIMITED or CopyFileFailureReason.FILTERED } || result is CopyDirectoryResultFailure { Reason: CopyDirectoryFailureReason.FILTERED }))
                    {
                        // The override runs after whichever branch matched, even one that already
                        // set FAILED and a failure reason, and that reason is left as it was. For
                        // example, 3 successes, 2 LIMITED and 1 filtered first give Aborted, then
                        // LIMITED.
                        this.Status = JobStatus.LIMITED;
                    }
                }
            }
        }

        /// <summary>
        /// Picks a failure reason and its description from the results by a fixed priority. The
        /// first result of the first matching kind wins, even if other kinds appear earlier in the
        /// list.
        /// </summary>
        private void SetErrorDescriptionAndFailureReason()
        {
            // OTHER is the reason that stays when none of the tests below matches.
            this.FailureReason = TransferJobFailureReason.OTHER;

            // Failure reasons are searched by priority. Hash mismatches are checked first, and the
            // first result of the first matching kind supplies the error description.
            IProcessResult processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.VERIFICATIONFAILED);
            if (processResult != null)
            {
                this.FailureReason = TransferJobFailureReason.VERIFICATIONFAILED;
            }
            else
            {
                processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.CHECKPOINTFAILED_HW);
                if (processResult != null)
                {
                    this.FailureReason = TransferJobFailureReason.CHECKPOINTFAILED_HW;
                }
                else
                {
                    processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.InvalidSyntax);
                    if (processResult != null)
                    {
                        // Invalid-syntax results are reported as path-length problems.
                        this.FailureReason = TransferJobFailureReason.PathLengthProblems;
                    }
                    else
                    {
                        processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.FailedMHLLocation);
                        if (processResult != null)
                        {
                            this.FailureReason = TransferJobFailureReason.MhlTransferFailure;
                        }
                        else
                        {
                            processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.DriveReadOnly);
                            if (processResult != null)
                            {
                                this.FailureReason = TransferJobFailureReason.DestinationStorageWriteFailure;
                            }
                            else
                            {
                                processResult = _processResults.FirstOrDefault(pr => pr is CopyDirectoryResultFailure);
                                if (processResult != null)
                                {
                                    // A folder failure at the destination root means the
                                    // destination structure itself could not be made. Any deeper
                                    // folder counts as a file-structure failure.
                                    if ((processResult as CopyDirectoryResultFailure).Destination == FinalDestinationRoot)
                                    {
                                        // For example, if FinalDestinationRoot is D:\Card01 and
                                        // the first folder failure's destination is also
                                        // D:\Card01, the root could not be created. Invalid-folder
                                        // results carry an empty destination, so they fall to the
                                        // file-structure case below unless the root itself is
                                        // empty.
                                        this.FailureReason = TransferJobFailureReason.DestinationStructureCreationFailed;
                                    }
                                    else
                                    {
                                        this.FailureReason = TransferJobFailureReason.FileStructureCreationFailed;
                                    }
                                }
                                else
                                {
                                    processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.InsufficientMemory);
                                    if (processResult != null)
                                    {
                                        this.FailureReason = TransferJobFailureReason.DestinationDiskFull;
                                    }
                                    else
                                    {
                                        processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.InconsistentFileSize);
                                        if (processResult != null)
                                        {
                                            this.FailureReason = TransferJobFailureReason.DestinationWriteError;
                                        }
                                        else
                                        {
                                            processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.FunctionFailed);
                                            if (processResult != null)
                                            {
                                                this.FailureReason = TransferJobFailureReason.FunctionFailure;
                                            }
                                            else
                                            {
                                                processResult = _processResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.OTHER);
                                                if (processResult != null)
                                                {
                                                    var copyFileResultFailure = processResult as CopyFileResultFailure;

                                                    // A generic failure is blamed on the source storage
                                                    // only if it was flagged as on the source.
                                                    if (copyFileResultFailure.FailedOnSource)
                                                    {
                                                        this.FailureReason = TransferJobFailureReason.SourceStorageError;
                                                    }
                                                    else
                                                    {
                                                        this.FailureReason = TransferJobFailureReason.DestinationStructureCreationFailed;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // When no kind matches, the reason stays UnknownError and the previous description is
            // kept.
            if (processResult != null)
            {
                // The description always comes from the same result that decided the reason.
                _errorDescription = processResult.Message;
            }
        }


        #endregion

        #region progress handling

        /// <summary>
        /// Runs on the context captured by WriteProgress for each write report. It updates the
        /// current file and byte count, then the percentage and the remaining-time estimate.
        /// </summary>
        private void HandleWriteProgressUpdates(ByteProgress byteProgress)
        {
            // The first write report moves a waiting job into Verification status.
            if (Status == JobStatus.Waiting)
                Status = JobStatus.Verification;

            // Set on every write report, so a later verification report switches it back.
            TransferProcessState = TransferProcessState.TRANSFER;

            CurrentFile = byteProgress.FileName;
            CurrentBytesTransferred = byteProgress.BytesProcessed;

            if (TotalBytesToProcess > 0)
            {
                // A positive copy total means IndexDestination has run, and that method creates
                // WriteSpeed at the same time, so WriteSpeed exists here.
                WriteSpeed.UpdateSpeed(byteProgress);

                double currentBytesTransferredWithSkipped = CurrentBytesTransferred + TotalBytesToSkip;
                // Skipped bytes count as done. For example, 2 GB written of 6 GB, with 4 GB
                // skipped, gives (2+4)/(6+4) = 60%.
                var copyProgress = currentBytesTransferredWithSkipped / (TotalBytesToProcess + TotalBytesToSkip) * 100;
                // Math.Round with two arguments rounds halves to even, so 62.5 becomes 62 and 63.5
                // becomes 64.
                CopyProgress = Convert.ToInt32(Math.Round(copyProgress, 0));
            }
            else
            {
                // With no bytes to copy, progress falls back to counting results against queued
                // entries. If ProcessList is empty this divides by zero; in double arithmetic that
                // gives NaN, and Convert.ToInt32 throws on NaN.
                var copyProgress = (ProcessResultsCount / ((double)ProcessList.Count) * 100);
                // For example, 3 results against 4 ProcessList entries gives 75.
                CopyProgress = Convert.ToInt32(Math.Round(copyProgress, 0));
            }

            UpdateExpectedTimeRemaining();
        }

        /// <summary>
        /// Runs on the context captured by VerificationProgress. There is no fallback here, so with
        /// nothing to copy the verification percent keeps its start value.
        /// </summary>
        private void HandleVerificationProgressUpdates(ByteProgress byteProgress)
        {
            TransferProcessState = TransferProcessState.VERIFICATION;

            CurrentFile = byteProgress.FileName;
            CurrentBytesVerified = byteProgress.BytesProcessed;

            if (TotalBytesToProcess > 0)
            {
                // VerificationSpeed is assigned only from outside, so it may still be null.
                VerificationSpeed?.UpdateSpeed(byteProgress);

                double currentBytesVerifiedWithSkipped = CurrentBytesVerified + TotalBytesToSkip;
                var validationProgress = currentBytesVerifiedWithSkipped / (TotalBytesToProcess + TotalBytesToSkip) * 100;
                // This value is dropped unless Status is Verification.
                ValidationProgress = Convert.ToInt32(Math.Round(validationProgress, 0));
            }

            UpdateExpectedTimeRemaining();
        }

        private void SetVerificationProgressAtStart()
        {
            double validationProgress = 0;
            if (TotalBytesToProcess + TotalBytesToSkip > 0)
            {
                // Verification starts at the skipped share. For example, 4 GB skipped of 10 GB
                // gives 40%. When both totals are zero it stays at 0.
                validationProgress = ((double)TotalBytesToSkip / (TotalBytesToProcess + TotalBytesToSkip)) * 100;
            }
            // Called once from StartProcessing, after the status is already Verification, so the
            // start value is accepted.
            ValidationProgress = Convert.ToInt32(Math.Round(validationProgress, 0));
        }

        /// <summary>
        /// The estimate covers both passes, so it is write time remaining plus verification time
        /// remaining. For example, 120 s left to write and 90 s left to verify gives 210 s.
        /// </summary>
        private void UpdateExpectedTimeRemaining()
        {
            TimeSpan remaining = new TimeSpan(0);
            if (WriteSpeed != null)
            {
                // Without a WriteSpeed the write share contributes zero.
                remaining += WriteSpeed.ExpectedTimeRemaining;
            }
            if (VerificationSpeed != null)
            {
                
                try
                {
                    // A negative verification estimate means verification has no usable rate yet.
                    // The write average is used instead, so the figure for the verify pass is not
                    // left at zero.
                    if (VerificationSpeed.ExpectedTimeRemaining.TotalSeconds < 0)
                    {
                        // WriteSpeed is not null-checked on this path. It must exist whenever
                        // VerificationSpeed does.
                        remaining += WriteSpeed.ExpectedTimeRemainingBasedOnAverageSpeed(WriteSpeed.AverageSpeed);
                    }
                    else
                    {
                        remaining += VerificationSpeed.ExpectedTimeRemaining;
                    }
                }
                catch (OverflowException)
                {
                    // Adding two large spans can overflow. In that case the estimate is capped at
                    // the maximum instead of throwing.
                    remaining = TimeSpan.MaxValue;
                }
            }
            // Through the setter, a lower estimate raises a change event and a higher one is
            // stored silently.
            ExpectedTimeRemaining = remaining;
        }

        #endregion

        #region result handling

        /// <summary>
        /// Entry point for every file or folder outcome. The result is stored and counted under the
        /// lock, and the call may end the job through Finish. A call that sets the fatal flag
        /// itself has its own result stored first, because the flag is checked before it is
        /// updated.
        /// </summary>
        public void AddProcessResult(IProcessResult processResult, bool fatalException = false)
        {
            // Once a fatal result has been seen, results are dropped so the final status is judged
            // on what existed at that point.
            if (!_fatalException)
            {
                lock (_processResultsLock)
                {
                    _processResults.Add(processResult);
                    if (processResult is CopyFileResultSucces)
                    {
                        // Sidecars are created while _processResultsLock is held, so other results
                        // arriving at the same time wait until every sidecar processor has
                        // finished.
                        CreateSidecars(processResult);
                    }
                    else if (processResult is CopyFileResultFailure && (processResult as CopyFileResultFailure).Reason.In(CopyFileFailureReason.VERIFICATIONFAILED, CopyFileFailureReason.CHECKPOINTFAILED_HW))
                    {
                        // Hash or checkpoint mismatches are also reported to the event log by
                        // their source path as they arrive.
                        EventLogsProvider.Instance.CheckpointIssue(processResult.Source);
                    }
                    // Raised only for results actually stored. Dropped results after a fatal one
                    // do not count.
                    this.ProcessResultsCount += 1;
                }
            }
            // The flag is sticky. After one fatal result, later results are no longer stored or
            // counted, and every further call goes straight to Finish.
            _fatalException |= fatalException;

            // Finish runs once every entry queued in ProcessList has a result, or at once after a
            // fatal result. Skipped files (negative keys) are counted in ProcessList too, so the
            // count can fall short of it when entries are skipped; Finish is then reached only
            // through the fatal path or elsewhere.
            if (this.ProcessResultsCount == ProcessList.Count || _fatalException)
            {
                // For example, with 4 entries in ProcessList the fourth stored result calls Finish
                // with no exception.
                this.Finish(null);
            }
        }

        /// <summary>
        /// Processors run in list order, and List.ForEach lets an exception from one stop the rest
        /// and leave through AddProcessResult.
        /// </summary>
        private void CreateSidecars(IProcessResult processResult)
        {
            _sidecarProcessors.ForEach(scp => { scp.CreateSidecar(processResult); });
        }

        #endregion

        #region query

        /// <summary>
        /// Returns the destination of every file failure, including filtered and invalid entries,
        /// which carry an empty string. It reads the list without taking _processResultsLock.
        /// </summary>
        public List<String> GetFailedFiles()
        {
            return _processResults
                    .Where((result) => { return result is CopyFileResultFailure; })
                    .Select((failure) => { return (failure as CopyFileResultFailure).Destination; })
                    .ToList();
        }

        /// <summary>
        /// Returns the path, size and last write time of the largest file known to the job, or
        /// null, 0 and the default date when there is none.
        /// </summary>
        public (string, long, DateTime) GetBiggestFileFromSourceIndex()
        {
            // get the biggest file from the source index
            var biggestSourceFile = TransferGroup.ProcessQueue
                .Where(process => process is ProcessFile)
                .ToList()
                .MaxBy(pf => (pf as ProcessFile).FileInformation.Size)
                as ProcessFile;

            // For a sequence of reference types, MaxBy returns null when the sequence is empty
            // instead of throwing, which the null checks below rely on.
            var biggestSkippedFile = _iExecutionLog.ProcessReport.SkippedFiles
                .Where(sf => !sf.FailureReason.HasValue)
                .MaxBy(sf => sf.FileSize);

            // For example, a 4 GB queued file against a 4 GB skipped file returns the queued one,
            // while a 5 GB skipped file would win.
            if (biggestSourceFile == null && biggestSkippedFile == null)
                return (null, 0, default(DateTime));

            // The biggest candidate is chosen across files still queued and files skipped because
            // they already exist. Skips that carry a failure reason are ignored. On a tie, the
            // queued file wins.
            if (biggestSkippedFile == null || (biggestSourceFile != null && biggestSourceFile.FileInformation.Size >= biggestSkippedFile.FileSize))
                return (biggestSourceFile.FileInformation.FullPath, biggestSourceFile.FileInformation.Size, biggestSourceFile.FileInformation.LastWriteTimeUtc);
            else
                return (biggestSkippedFile.FileNameSource, biggestSkippedFile.FileSize, biggestSkippedFile.LastModification);
        }

        #endregion

        #region content date related

        /// <summary>
        /// Resolves content-date variables in three places: the report's source review fields, the
        /// destination root, and the content-date-aware sidecar processor.
        /// </summary>
        public void UpdateContentDate(DateTime contentDate)
        {
            // Review fields are replaced in place by key; with no field map nothing is done there.
            var sourceReviewFieldsToUpdate = _iExecutionLog.ProcessReport.SourceReviewFields;
            if (sourceReviewFieldsToUpdate != null)
            {
                sourceReviewFieldsToUpdate.Keys.ForEach(key =>
                {
                    _iExecutionLog.ProcessReport.SourceReviewFields[key] = WorkFlowHelper.ReplaceFixedVariablesInValue(_iExecutionLog.ProcessReport.SourceReviewFields[key], null, null, null, null, 0, contentDate);
                });
            }

            // The destination root is rewritten with the content date, so paths built later use
            // the resolved folder name.
            FinalDestinationRoot = WorkFlowHelper.ReplaceFixedVariablesInValue(FinalDestinationRoot, null, null, null, null, 0, contentDate);

            // Only the first processor of that type is updated; with none present the call is
            // skipped.
            var iconiksidecarProcessor = _sidecarProcessors.Where(scp => scp is IconikSidecarProcessor).FirstOrDefault() as IconikSidecarProcessor;
            iconiksidecarProcessor?.UpdateWithContentDate(contentDate);
        }

        #endregion
    }

}
