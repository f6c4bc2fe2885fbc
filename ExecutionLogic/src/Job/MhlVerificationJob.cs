/*
 * Verifies a folder against an MHL manifest: an ASC MHL chain (with the folder indexed too) or a
 * single legacy MHL file. Start moves the job from CREATED to Idle, and Execute then runs to
 * EXECUTING. Execute parses the manifest through MhlController and turns every manifest entry into
 * a ProcessVerify. For ASC MHL it also queues every indexed file the manifest lacks. A
 * VerificationManager reads the queue and fills the shared result queue, which is drained into
 * _processResults. FinishMhlVerificationJob then picks the final status, writes the execution log
 * and raises ExecutionEvent. Pauze or a manifest error sets CANCELED first, and after that
 * FinishMhlVerificationJob does nothing.
 */
using ExecutionLogging.Interfaces;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using ExecutionLogging;
using IBusinessLogic.Alert;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using Localization;
using log4net;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.Legacy;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.Browser;
using FenleNex.Win.SharedDependencies.Utilities.ExtendedClasses;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IOLogic = ExecutionLogic.Process.IOLogic;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// Job state is read by a UI through INotifyPropertyChanged. Progress, status and
    /// time-remaining setters raise PropertyChanged only when the value really changes.
    /// </summary>
    public class MhlVerificationJob : IMhlVerificationJob, INotifyPropertyChanged
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards the status checks and changes in Start, Execute and FinishMhlVerificationJob, so
        /// that only one caller moves the job out of each state.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Held only while the execution log is written from _processResults.
        /// </summary>
        private readonly object _processResultsLock = new();
        /// <summary>
        /// Stays null until ExecuteProcessQueue first builds a manager. When one exists, its
        /// ProcessQueue replaces _processQueue.
        /// </summary>
        private VerificationManager _verificationManager;
        /// <summary>
        /// Passed by ref to the VerificationManager, which adds one (process, thread results) tuple
        /// per verified item. Each enqueue event moves one tuple into _processResults.
        /// </summary>
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> _resultQueue;
        /// <summary>
        /// Taken from the current IO settings with HashType forced to NONE in the constructor.
        /// </summary>
        private readonly FileIOParameters _fileVerificationParameters;
        /// <summary>
        /// Filled by FillQueueForMhlVerification with one ProcessVerify per manifest entry, plus
        /// each indexed file not in the manifest.
        /// </summary>
        private Queue<IProcess> _processQueue;
        /// <summary>
        /// Results from IOLogic.ProcessVerificationProcessResult. FinishMhlVerificationJob reads
        /// them to pick the final status and to write the log.
        /// </summary>
        private readonly List<IProcessResult> _processResults;
        private readonly IMhlVerificationExecutionLog _iMhlVerificationExecutionLog;
        private string _errorDescription;
        private DateTime _startedAt;
        /// <summary>
        /// Set only when the execution log's Finish returns a "MhlVerificationLog" entry.
        /// MhlVerificationLogAvailable follows whether it is non-empty.
        /// </summary>
        private string _mhlVerificationLogFileName;
        /// <summary>
        /// Replaced at the start of Execute. Cancelling it stops indexing and verification, and
        /// tells Execute not to start the transfer.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Created by IndexSourceFolder or ProcessLegacyMhlFile. FillQueueForMhlVerification reads
        /// its FileHashes, so one of those two must run first.
        /// </summary>
        private MhlController _mhlController;
        // Stays empty when indexing fails or is cancelled; the job then finishes as cancelled.
        private IEnumerable<ProcessFile> _indexedFiles = Enumerable.Empty<ProcessFile>();

        /// <summary>
        /// Progress measurer for IO Reads 
        /// </summary>
        public IProgress<ByteProgress> ReadByteProgress { get; private set; }
        /// <summary>
        /// Progress measurer for Verifcation read (Checksum Only)
        /// </summary>
        public IProgress<ByteProgress> VerificationByteProgress { get; private set; }

        public ISpeed ReadSpeed { get; set; }

        public long CurrentReadSpeed
        {
            // Reads 0 until FillQueueForMhlVerification creates ReadSpeed.
            get => ReadSpeed?.Currentspeed ?? 0;
        }
        public long CurrentBytesRead { get; private set; }
        public long CurrentBytesVerified { get; private set; }
        public long TotalBytesToProcess { get; private set; }

        public Guid Identifier { get; private set; }
        public TimeSpan ElapsedTime { get; private set; }
        public SourceNode SourceNode { get; private set; }
        public DateTime CreationTime { get; private set; }
        public string MhlFilePath { get; private set; }
        public string SourceFolder { get; private set; }
        public MHLType MHLType { get; private set; }

        /// <summary>
        /// Queued verify processes that have no VerificationResultBase with a matching Source yet.
        /// The match is exact string equality on the path.
        /// </summary>
        public IEnumerable<ProcessVerify> UnprocessedItems
        {
            get
            {
                // Deferred query, so Contains re-runs it over _processResults for every queued
                // item.
                var processedItems = _processResults.OfType<VerificationResultBase>().Select(r => r.Source);

                return _processQueue.OfType<ProcessVerify>().Where(p => !processedItems.Contains(p.FileName));
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property. Use nameof(Property).</param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int _readProgress;
        public int ReadProgress
        {
            get => _readProgress;
            set
            {
                if (_readProgress != value)
                {
                    _readProgress = value;
                    NotifyPropertyChanged(nameof(ReadProgress));
                }
            }
        }

        private int _verificationProgress;
        public int VerificationProgress
        {
            get => _verificationProgress;
            set
            {
                if (_verificationProgress != value)
                {
                    _verificationProgress = value;
                    NotifyPropertyChanged(nameof(VerificationProgress));
                }
            }
        }

        private string _currentFile;
        public string CurrentFile
        {
            get => _currentFile;
            private set
            {
                if (_currentFile != value)
                {
                    _currentFile = value;
                    NotifyPropertyChanged(nameof(CurrentFile));
                }
            }
        }

        private JobStatus _status;
        public JobStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private TimeSpan _expectedTimeRemaining;

        public TimeSpan ExpectedTimeRemaining
        {
            get => _expectedTimeRemaining;
            private set
            {
                if (_expectedTimeRemaining != value)
                {
                    _expectedTimeRemaining = value;
                    NotifyPropertyChanged(nameof(ExpectedTimeRemaining));
                }
            }
        }

        private bool _mhlVerificationLogAvailable;

        public bool MhlVerificationLogAvailable
        {
            get => _mhlVerificationLogAvailable;
            private set
            {
                if (_mhlVerificationLogAvailable != value)
                {
                    _mhlVerificationLogAvailable = value;
                    NotifyPropertyChanged(nameof(MhlVerificationLogAvailable));
                }
            }
        }

        private int _totalFilesToProcess;

        public int TotalFilesToProcess
        {
            get => _totalFilesToProcess;
            private set
            {
                if (_totalFilesToProcess != value)
                {
                    _totalFilesToProcess = value;
                    NotifyPropertyChanged(nameof(TotalFilesToProcess));
                }
            }
        }

        /// <summary>
        /// ascmhl / legacy mhl 
        /// Item1  mhlFilePath (mhl chain/mhl file)
        /// Item2  SourceFolder (folder to verify)
        /// Item3  (mhlType) (false = IsLegacy, true = Is Ascmhl)
        /// </summary>
        public MhlVerificationJob((string, string, bool) mhlDetails, Node node)
        {
            MhlFilePath = mhlDetails.Item1;
            SourceFolder = mhlDetails.Item2;
            MHLType = mhlDetails.Item3 ? MHLType.ASC_MHL : MHLType.LEGACY_MHL;
            CreationTime = DateTime.UtcNow;
            SourceNode = new SourceNode(node);
            Identifier = Guid.NewGuid();
            Status = JobStatus.CREATED;
            TotalFilesToProcess = 0;
            TotalBytesToProcess = 0;
            ReadProgress = 0;
            // Progress<T> captures the SynchronizationContext that is current here. Progress
            // callbacks therefore run on the constructing thread's context, when it has one.
            ReadByteProgress = new Progress<ByteProgress>(byteProgress => HandleReadProgressUpdates(byteProgress));
            VerificationByteProgress = new Progress<ByteProgress>(byteProgress => HandleVerificationProgressUpdates(byteProgress));
            // The execution log receives the manifest type, paths and source label up front. Start
            // commences it, and CreateMhlVerificationLogAndEvent fills and finishes it.
            _iMhlVerificationExecutionLog = new MhlVerificationExecutionLog(MHLType, MhlFilePath, SourceFolder, SourceNode.StandardLabel, SourceNode);

            _tokenSource = new CancellationTokenSource();
            _processResults = new List<IProcessResult>();
            _fileVerificationParameters = IOLogic.GetCurrentIOParameters();
            // Set to NONE on this job's copy of the parameters. Each ProcessVerify carries the
            // hash type it expects.
            _fileVerificationParameters.HashType = HashTypeEnum.NONE;
            _processQueue = new Queue<IProcess>();

            _resultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
            // Each enqueue moves one result into _processResults. ExecuteProcessQueue also drains
            // whatever is left after the manager returns.
            _resultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;
        }

        public event JobExecutionEventHandler ExecutionEvent;

        /// <summary>
        /// Returns true only on the first call, while the job is still CREATED. Later calls return
        /// false and change nothing.
        /// </summary>
        public bool Start()
        {
            lock (_lock)
            {
                if (Status == JobStatus.CREATED)
                {
                    Status = JobStatus.Idle;
                    _startedAt = DateTime.Now;
                    _iMhlVerificationExecutionLog.Commence();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Runs only when Start has moved the job to Idle. The lock makes the Idle-to-EXECUTING
        /// check and change atomic, so a second concurrent call only logs. The method is async
        /// void, so callers cannot await it and its exceptions are not returned to them.
        /// </summary>
        public async void Execute(object stateInfo)
        {
            var executing = false;
            lock (_lock)
            {
                if (Status == JobStatus.Idle)
                {
                    Status = JobStatus.EXECUTING;
                    executing = true;
                }
            }
            if (executing)
            {
                _logger.Debug($"Executing MhlVerification {Identifier} with {_processQueue.Count} processes");
                // A fresh source is made here, so the MhlController built next and the
                // VerificationManager share this token.
                _tokenSource = new CancellationTokenSource();
                // ASC MHL jobs index the whole source node. Legacy jobs only parse the one
                // manifest file.
                if (MHLType == MHLType.ASC_MHL)
                {
                    await IndexSourceFolder();
                }
                else
                {
                    ProcessLegacyMhlFile(MhlFilePath);

                }

                // Runs even after a cancel, but the check below then keeps the transfer from
                // starting.
                FillQueueForMhlVerification();

                // A manifest error or an indexing failure has already cancelled the token and
                // finished the job as CANCELED, so verification is skipped.
                if (!_tokenSource.IsCancellationRequested)
                {
                    Status = JobStatus.ActiveTransfer;
                    ExecuteProcessQueue();
                }
            }
            else
            {
                _logger.Debug($"MhlVerification {Identifier} was already started");
            }
        }
        /// <summary>
        /// Sets CANCELED before cancelling the token. The FinishMhlVerificationJob call that
        /// follows from the running work then sees CANCELED and writes no log and raises no event.
        /// The only event comes from here.
        /// </summary>
        public void Pauze()
        {
            Status = JobStatus.CANCELED;
            _tokenSource.Cancel();
            InvokeExecutionEvent();
        }

        /// <summary>
        /// Stops the verification as a pause does; the reason, when given, becomes the error
        /// description.
        /// </summary>
        public void Cancel(string reason = null)
        {
            // A null reason keeps any description stored earlier.
            _errorDescription = reason ?? _errorDescription;
            Pauze();
        }

        public string GetErrorDescription()
        {
            return _errorDescription;
        }

        private void InvokeExecutionEvent()
        {
            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }

        private void InvokeDeletionEvent()
        {
            ExecutionEvent?.Invoke(this, new JobDeletionEventArgs());
        }


        /// <summary>
        /// Manifest entries are queued first, then, for ASC MHL, indexed files absent from the
        /// manifest. The index i keeps counting across both loops, so indices run 0..n-1 in queue
        /// order.
        /// </summary>
        private void FillQueueForMhlVerification()
        {
            var i = 0;

            if (_mhlController.FileHashes != null)
            {
                foreach (var fileHash in _mhlController.FileHashes)
                {
                    var filePath = fileHash.Key;

                    // Legacy entries carry size and modification date directly. ASC entries carry
                    // them on an optional path element.
                    if (fileHash.Value is Hash legacyHash)
                    {
                        EnqueueProcessVerify(i++, filePath, legacyHash.Size, legacyHash.LastModificationDate, legacyHash);
                    }
                    else if (fileHash.Value is FenleNex.Win.SharedDependencies.MHL.HashType ascHash)
                    {
                        // A missing or unparsable size leaves size at 0, because TryParse sets its
                        // out value to 0 on failure.
                        long.TryParse(ascHash.path?.size, out var size);

                        var lastmodificationdate = ascHash.path?.lastmodificationdate ?? DateTime.MinValue;

                        EnqueueProcessVerify(i++, filePath, size, lastmodificationdate, ascHash);
                    }
                }
            }

            if (MHLType == MHLType.ASC_MHL)
            {
                // A file counts as already queued only when its FullPath equals a queued FileName
                // exactly. A different case or form of the same path is queued again.
                foreach (var processFile in _indexedFiles.Where(processFile => !_processQueue.OfType<ProcessVerify>().Any(processVerify => processVerify.FileName == processFile.FileInformation.FullPath)))
                {
                    EnqueueProcessVerify(i++, processFile);
                }

            }

            // ReadSpeed is created only after the byte total is known, so progress handlers must
            // not run before this point.
            TotalFilesToProcess = _processQueue.Count;
            ReadSpeed = new Speed(TotalBytesToProcess);
        }

        /// <summary>
        /// Picks the strongest hash the entry carries, takes its value, and adds the expected size
        /// to TotalBytesToProcess.
        /// </summary>
        private void EnqueueProcessVerify(int index, string fileName, long expectedFileSize, DateTime expectedModificationDate, IHashType hashType)
        {
            var hashTypeToUse = GetHashType(hashType);
            var hash = GetHash(hashType, hashTypeToUse);

            var extension = Path.GetExtension(fileName);

            var processVerify = new ProcessVerify(index, fileName, extension, expectedFileSize, expectedModificationDate, hash, hashTypeToUse);

            _processQueue.Enqueue(processVerify);
            // TotalBytesToProcess includes entries whose size failed to parse as 0, so read
            // progress can pass 100 when such files are read.
            TotalBytesToProcess += expectedFileSize;
        }

        private void EnqueueProcessVerify(int index, ProcessFile processFile)
        {
            // Files found only by indexing get no expected hash and XXH64 as the hash type, so
            // they are hashed but have nothing to compare against.
            var processVerify = new ProcessVerify(index, processFile.FileInformation.FullPath, processFile.FileInformation.Extension, processFile.FileInformation.Size, processFile.FileInformation.LastWriteTimeUtc, expectedHash: null, HashTypeEnum.XXH64);

            _processQueue.Enqueue(processVerify);
            TotalBytesToProcess += processFile.FileInformation.Size;
        }

        /// <summary>
        /// An empty queue completes at once. If no entry has a usable hash, or if one-GB mode
        /// applies and the total exceeds 1 GiB, the job is cancelled before any read. Otherwise the
        /// manager runs and the job finishes as FINISHED, or CANCELED when the token was cancelled.
        /// </summary>
        private void ExecuteProcessQueue()
        {
            if (_verificationManager != null)
            {
                _processQueue = _verificationManager.ProcessQueue;
            }

            if (_processQueue.Count == 0)
            {
                FinishMhlVerificationJob(JobStatus.Completed);
            }
            else
            {
                // All(...) is true only when every queued entry has HashType NONE. One entry with
                // any known hash lets the job run.
                if (_processQueue.OfType<ProcessVerify>().All(process => process.HashType is HashTypeEnum.NONE))
                {
                    VerificationProgress = 100;
                    FinishMhlVerificationJob(JobStatus.CANCELED, Localized.MhlVerificationCanceledReasonHashTypeNotSupported);
                    return;
                }

                // 1_073_741_824 is 2^30 bytes. For example, a 1.5 GiB folder in one-GB mode
                // finishes as CANCELED with no reason, and the limit dialog opens.
                if (SettingProvider.Instance.IsOneGBMode && TotalBytesToProcess > 1_073_741_824)
                {
                    VerificationProgress = 100;
                    FinishMhlVerificationJob(JobStatus.CANCELED);
                    OpenVerificationLimitedDialog(MHLType);
                    return;
                }
                // IO
                // Source
                var sourceReadInformation = new SourceReadInformation(_processQueue, TotalBytesToProcess, SourceNode.Storage, null, ReadByteProgress);

                // Dest
                _verificationManager = new VerificationManager(false, sourceReadInformation, _tokenSource, _fileVerificationParameters, IOLogic.GetBufferSizeRules(false), ref _resultQueue, VerificationByteProgress);
                // The results drained below and the final status below are only read after this
                // call returns.
                _verificationManager.Execute();

                // Each call dequeues at most one tuple, so the loop runs until the queue is empty.
                // All results then reach _processResults before the final status is chosen.
                while (_resultQueue.Count > 0)
                {
                    ResultQueue_ItemEnqueued(this);
                }

                FinishMhlVerificationJob(_tokenSource.IsCancellationRequested ? JobStatus.CANCELED : JobStatus.FINISHED);
            }
        }

        /// <summary>
        /// The second button's label depends on the MHL type, and that button opens the buy URL in
        /// the default browser.
        /// </summary>
        private void OpenVerificationLimitedDialog(MHLType mHLType)
        {
            string buyLicenseURL = VanityRedirectHelper.Instance.BuyLicenseUrl("dialog-verification-limited-buy-btn");
            Action handleBuyProButton = () =>
            {
                BrowserHelper.OpenInDefaultBrowser(buyLicenseURL);
            };

            Tuple<string, bool, Action, bool>[] buttonActions = new[]
            {
                new Tuple<string, bool, Action, bool>(Localized.AlertOk, true, null, true),
                new Tuple<string, bool, Action, bool>(mHLType==MHLType.ASC_MHL?Localized.AlertBuyPro:Localized.AlertBuyLicense, true, handleBuyProButton, true),
            };
            string title = mHLType == MHLType.ASC_MHL ? Localized.AscMhlVerificationLimitedAlertTitle : Localized.LegacyMhlVerificationLimitedAlertTitle;
            string description = mHLType == MHLType.ASC_MHL ? Localized.AscMhlVerificationLimitedAlertDescription : Localized.LegacyMhlVerificationLimitedAlertDescription;
            LANRINIAAlertProvider.Instance.ShowAlertDialog(this, title, description, buttonActions, -1, null);
        }

        /// <summary>
        /// Pairs each FileMissing failure with the first result whose ExpectedHash is null and
        /// whose hash matches the missing file's expected hash (ignoring case) with the same hash
        /// type. For example, a missing a.mov expecting xxh64 "AB12" pairs with a new b.mov hashed
        /// "ab12". sourceFolder is not read.
        /// </summary>
        private IEnumerable<(VerificationResultFailure, VerificationResultSucces)> GetMovedOrRenamedFiles(IEnumerable<IProcessResult> processResults, string sourceFolder)
        {
            var missingFiles = processResults.OfType<VerificationResultFailure>().Where(vrf => vrf.Reason == VerificationFailureReason.FileMissing);
            var addedOrMovedFiles = processResults.OfType<VerificationResultSucces>().Where(vrs => vrs.ExpectedHash == null);

            // Deferred query: each Any() or FirstOrDefault on the result re-runs the pairing over
            // the current results.
            return
                missingFiles
                    .Select(missingFile => new { MissingFile = missingFile, RenamedFile = addedOrMovedFiles.FirstOrDefault(addedOrMovedFile => string.Equals(missingFile.ExpectedHash, addedOrMovedFile.Hash, StringComparison.OrdinalIgnoreCase) && missingFile.HashType == addedOrMovedFile.HashType) })
                    .Where(pair => pair.RenamedFile != null)
                    .Select(pair => (pair.MissingFile, pair.RenamedFile));
        }

        /// <summary>
        /// Does nothing once Status is CANCELED, so only the first finish counts. A requested
        /// CANCELED keeps its reason as the error description. A requested non-cancel status
        /// becomes Warning when any failure, moved file or added file exists.
        /// </summary>
        private void FinishMhlVerificationJob(JobStatus status, string reason = null)
        {
            lock (_lock)
            {
                if (Status != JobStatus.CANCELED)
                {
                    var movedOrRenamedFiles = GetMovedOrRenamedFiles(_processResults, SourceFolder);


                    if (status == JobStatus.CANCELED)
                    {
                        _errorDescription = reason;
                    }
                    else if (_processResults.Any(result => result is VerificationResultFailure) || movedOrRenamedFiles.Any() || _processResults.Any(result => result is VerificationResultSucces success && success.ExpectedHash == null))
                    {
                        // For example, FINISHED requested with one HASH_MISMATCH among 100 results
                        // ends as Warning. Completed with no results stays Completed.
                        status = JobStatus.Warning;
                    }

                    Status = status;

                    // The log file is written only when there is at least one result and the first
                    // result is not a NotVerified failure.
                    CreateMhlVerificationLogAndEvent(movedOrRenamedFiles, canceled: Status == JobStatus.CANCELED, createLog: _processResults.Count > 0 && !(_processResults.FirstOrDefault() is VerificationResultFailure fail && fail.Reason == VerificationFailureReason.NotVerified));

                    _logger.Info($"Finished executing MHL Verification of '{MhlFilePath}' in {((DateTime.Now - _startedAt)).ToFormattedString()} (total size was {TotalBytesToProcess.FormatAsExplorerFileSize()})");

                    InvokeExecutionEvent();

                }
            }
        }
        /// <summary>
        /// Used both as the queue's enqueue event handler and by the drain loop. A result that
        /// IOLogic maps to null is dropped.
        /// </summary>
        private void ResultQueue_ItemEnqueued(object sender)
        {
            if (_resultQueue.TryDequeue(out var result))
            {
                var processResult = IOLogic.ProcessVerificationProcessResult(result);

                if (processResult != null)
                {
                    _processResults.Add(processResult);
                }
            }
        }

        public void OpenMhlVerificationLog()
        {
            FileFolderHelper.ShowFileInWindowsDefaultApplication(_mhlVerificationLogFileName);
        }

        /// <summary>
        /// Each result is written once by kind: moved, added, verified, could-not-verify, mismatch,
        /// missing or not-verified. Then still-queued files are written as not verified, the cancel
        /// is recorded, and, when createLog is set, the log is finished and its file name kept.
        /// </summary>
        private void CreateMhlVerificationLogAndEvent(IEnumerable<(VerificationResultFailure, VerificationResultSucces)> addedOrMovedFiles, bool canceled = false, bool createLog = true)
        {
            lock (_processResultsLock)
            {
                foreach (VerificationResultBase result in _processResults.Where(pr => pr is VerificationResultBase))
                {
                    if (result is VerificationResultSucces vrs)
                    {
                        // With no pair found, the default tuple has both items null and falls
                        // through to the added or verified branches.
                        var movedFile = addedOrMovedFiles.FirstOrDefault(pair => pair.Item2 == vrs);

                        (VerificationResultFailure MissingFile, VerificationResultSucces ReanmedFile) = movedFile;
                        if (MissingFile != null || ReanmedFile != null)
                        {
                            // Logs the missing file's old path and expected hash alongside the new
                            // file's path and hash.
                            _iMhlVerificationExecutionLog.LogFileMovedOrRenamed(movedFile.Item1.Source, vrs.HashType, vrs.Hash, vrs.CreationDate, vrs.ModificationDate, movedFile.Item1.ExpectedHash, vrs.ExpectedFileSize, movedFile.Item2.Source);
                        }
                        else if (vrs.ExpectedHash == null)
                        {
                            _iMhlVerificationExecutionLog.LogFileAdded(vrs.Source, vrs.HashType, vrs.Hash, vrs.CreationDate, vrs.ModificationDate, vrs.ExpectedHash, vrs.ExpectedFileSize);
                        }
                        else
                        {
                            _iMhlVerificationExecutionLog.LogFileVerified(vrs.Source, vrs.HashType, vrs.Hash, vrs.CreationDate, vrs.ModificationDate, vrs.ExpectedHash, vrs.ExpectedFileSize);
                        }
                    }
                    else if (result is VerificationResultFailure vrf)
                    {
                        switch (vrf.Reason)
                        {
                            case VerificationFailureReason.SiblingMHLIncomplete:
                            case VerificationFailureReason.ResourceFork:
                            case VerificationFailureReason.Empty:
                            case VerificationFailureReason.OS:
                            case VerificationFailureReason.NotifyFile:
                            case VerificationFailureReason.UnSupportedHashType:
                                {
                                    _iMhlVerificationExecutionLog.LogFileCouldNotBeVerifed(vrf.Source, vrf.HashType, vrf.Hash, vrf.CreationDate, vrf.ModificationDate, vrf.ExpectedHash, vrf.ExpectedFileSize, vrf.Reason, vrf.Message);
                                    break;
                                }
                            case VerificationFailureReason.HASH_MISMATCH:
                                {
                                    _iMhlVerificationExecutionLog.LogFileVerificationFailure(vrf.Source, vrf.HashType, vrf.Hash, vrf.CreationDate, vrf.ModificationDate, vrf.ExpectedHash, vrf.ExpectedFileSize, vrf.Reason, vrf.Message);
                                    break;
                                }
                            case VerificationFailureReason.FileMissing:
                                {
                                    // A missing file already written as moved, through its pair,
                                    // is skipped so it is not logged twice.
                                    if (addedOrMovedFiles.Any(pair => pair.Item1 == vrf))
                                    {
                                        continue;
                                    }

                                    _iMhlVerificationExecutionLog.LogFileMissing(vrf.Source, vrf.HashType, vrf.Hash, vrf.CreationDate, vrf.ModificationDate, vrf.ExpectedHash, vrf.ExpectedFileSize, vrf.Reason, vrf.Message);
                                    break;
                                }
                            case VerificationFailureReason.NotVerified:
                                {
                                    _iMhlVerificationExecutionLog.LogFileNotVerified(vrf.Source, vrf.HashType, vrf.Reason, vrf.Message);

                                    break;
                                }
                            default:
                                {
                                    //for now log all other failure reasons as can not be verified
                                    _iMhlVerificationExecutionLog.LogFileCouldNotBeVerifed(vrf.Source, vrf.HashType, vrf.Hash, vrf.CreationDate, vrf.ModificationDate, vrf.ExpectedHash, vrf.ExpectedFileSize, vrf.Reason, vrf.Message);
                                    break;
                                }
                        }
                    }
                }

                // Applies to every status other than FINISHED, Warning and Completed included.
                // Files still queued without a result are logged as not verified with an empty
                // message.
                if (Status != JobStatus.FINISHED)
                {
                    foreach (ProcessVerify unprocessedProcess in UnprocessedItems)
                    {
                        _iMhlVerificationExecutionLog.LogFileNotVerified(unprocessedProcess.FileName, unprocessedProcess.HashType, VerificationFailureReason.NotVerified, string.Empty);
                    }
                }

                if (canceled)
                {
                    _iMhlVerificationExecutionLog.LogCanceled();
                }

                if (createLog)
                {
                    // The file name is set only when Finish returns a "MhlVerificationLog" entry.
                    // Otherwise it stays as before, null on a first run.
                    _iMhlVerificationExecutionLog.Finish(Status).TryGetValue("MhlVerificationLog", out _mhlVerificationLogFileName);
                }

                MhlVerificationLogAvailable = !string.IsNullOrEmpty(_mhlVerificationLogFileName);
            }
        }

        /// <summary>
        /// Sets CurrentFile and CurrentBytesRead from each update. The percentage and speed change
        /// only once the byte total is positive, and the time remaining is refreshed every time.
        /// </summary>
        private void HandleReadProgressUpdates(ByteProgress byteProgress)
        {
            CurrentFile = byteProgress.FileName;

            CurrentBytesRead = byteProgress.BytesProcessed;

            if (TotalBytesToProcess > 0)
            {
                ReadSpeed.UpdateSpeed(byteProgress);

                // For example, 250 of 1,000 bytes gives 25.0, which rounds to 25. Math.Round's
                // default rounds midpoints to even, so 12.5 becomes 12.
                var readProgressPercentage = (CurrentBytesRead / (double)TotalBytesToProcess) * 100;
                ReadProgress = (int)Math.Round(readProgressPercentage, 0);
            }

            UpdateExpectedTimeRemaining();
        }

        /// <summary>
        /// Same percentage formula as read progress, applied to bytes hashed for verification.
        /// </summary>
        private void HandleVerificationProgressUpdates(ByteProgress byteProgress)
        {
            CurrentBytesVerified = byteProgress.BytesProcessed;

            if (TotalBytesToProcess > 0)
            {
                var readProgressPercentage = (CurrentBytesVerified / (double)TotalBytesToProcess) * 100;
                VerificationProgress = (int)Math.Round(readProgressPercentage, 0);
            }
        }

        /// <summary>
        /// Shows zero until ReadSpeed exists, then whatever ReadSpeed estimates.
        /// </summary>
        private void UpdateExpectedTimeRemaining()
        {
            var expectedTimeRemaining = new TimeSpan(0);

            if (ReadSpeed != null)
            {
                expectedTimeRemaining += ReadSpeed.ExpectedTimeRemaining;
            }

            ExpectedTimeRemaining = expectedTimeRemaining;
        }

        /// <summary>
        /// Handed to MhlController with _getStream so that it checks and opens manifest files on
        /// the real file system.
        /// </summary>
        private readonly Func<string, bool> _fileExists = (string fileName) => File.Exists(fileName);

        /// <summary>
        /// Parses the manifest through a fresh controller wired to the progress handler, then
        /// finalizes, so that FileHashes is ready for FillQueueForMhlVerification. Execute calls it
        /// only for legacy MHL, so the single-manifest branch is the one taken there.
        /// </summary>
        private void ProcessLegacyMhlFile(string filePath)
        {
            _mhlController = new MhlController(_tokenSource, _fileExists, _getStream, null, null);
            _mhlController.ProgressChanged += MhlController_ProgressChanged;

            if (MHLType == MHLType.ASC_MHL)
            {
                _mhlController.ProcessMhlHistory(filePath);
            }
            else
            {
                _mhlController.ProcessSingleManifest(filePath);
            }


            _mhlController.FinalizeMhlProcessing();
        }

        /// <summary>
        /// Only two exact error strings, compared ignoring case, are acted on. Each cancels the
        /// token, sets verification progress to 100 and finishes the job as CANCELED with a
        /// localized reason. Other errors and plain progress reports are ignored.
        /// </summary>
        private void MhlController_ProgressChanged(object Sender, int TotalManifests, string Manifest, int FileCount, string Error, bool Finished)
        {
            if (Error != null)
            {
                if (Error.Equals("MHL not found.", StringComparison.OrdinalIgnoreCase))
                {
                    _tokenSource.Cancel();
                    VerificationProgress = 100;

                    _logger.Warn($"MHL '{Manifest}' not found");

                    FinishMhlVerificationJob(JobStatus.CANCELED, Localized.MhlVerificationCanceledReasonMHLNotFound);
                }
                else if (Error.Equals("MHL c4 hash mismatch.", StringComparison.OrdinalIgnoreCase))
                {
                    _tokenSource.Cancel();
                    VerificationProgress = 100;

                    _logger.Warn($"MHL c4 hash mismatch for '{Manifest}'");
                    FinishMhlVerificationJob(JobStatus.CANCELED, Localized.MhlVerificationCanceledReasonMHLHashMismatch);
                }
            }

        }

        /// <summary>
        /// Picks one hash per entry in the order XXH64, MD5, SHA1, C4. For example, a legacy entry
        /// with MD5 and SHA1 but no xxHash gives MD5. An entry with none of them gives NONE.
        /// </summary>
        private HashTypeEnum GetHashType(IHashType hash)
        {
            switch (hash)
            {
                case Hash legacyHash:
                    return legacyHash.Xx64HashBE != null || legacyHash.Xx64Hash != null ? HashTypeEnum.XXH64
                        : legacyHash.Md5Hash != null ? HashTypeEnum.MD5
                        : legacyHash.Sha1Hash != null ? HashTypeEnum.SHA1
                        : legacyHash.C4Hash != null ? HashTypeEnum.C4
                        : HashTypeEnum.NONE;
                case FenleNex.Win.SharedDependencies.MHL.HashType ascHash:
                    return ascHash.xxh64 != null ? HashTypeEnum.XXH64
                        : ascHash.md5 != null ? HashTypeEnum.MD5
                        : ascHash.sha1 != null ? HashTypeEnum.SHA1
                        : ascHash.c4 != null ? HashTypeEnum.C4
                        : HashTypeEnum.NONE;
                default:
                    return HashTypeEnum.NONE;
            }
        }

        /// <summary>
        /// Returns the value for the type GetHashType chose, or an empty string when that value is
        /// absent. For legacy XXH64 a big-endian value is used as given. Otherwise the plain
        /// Xx64Hash is passed through HashFormatting.ConvertEndianess.
        /// </summary>
        private string GetHash(IHashType hash, HashTypeEnum hashTypeToUse)
        {
            switch (hash)
            {
                case Hash legacyHash:
                    return hashTypeToUse switch
                    {
                        HashTypeEnum.XXH64 => string.IsNullOrWhiteSpace(legacyHash.Xx64HashBE)
                            ? HashFormatting.ConvertEndianess(legacyHash.Xx64Hash) ?? string.Empty
                            : legacyHash.Xx64HashBE,
                        HashTypeEnum.MD5 => legacyHash.Md5Hash ?? string.Empty,
                        HashTypeEnum.SHA1 => legacyHash.Sha1Hash ?? string.Empty,
                        HashTypeEnum.C4 => legacyHash.C4Hash ?? string.Empty,
                        _ => string.Empty,
                    };
                case FenleNex.Win.SharedDependencies.MHL.HashType ascHash:
                    return hashTypeToUse switch
                    {
                        HashTypeEnum.XXH64 => ascHash.xxh64?.Value ?? string.Empty,
                        HashTypeEnum.MD5 => ascHash.md5?.Value ?? string.Empty,
                        HashTypeEnum.SHA1 => ascHash.sha1?.Value ?? string.Empty,
                        HashTypeEnum.C4 => ascHash.c4?.Value ?? string.Empty,
                        _ => string.Empty,
                    };
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Opens manifests with the given mode and access. The caller that receives the stream owns
        /// its disposal.
        /// </summary>
        private readonly Func<string, FileMode, FileAccess, Stream> _getStream = (string fileName, FileMode fileMode, FileAccess fileAccess) => new FileStream(fileName, fileMode, fileAccess);

        /// <summary>
        /// Determines the manifest to process, the folder to verify, whether it is an ascmhl manifest and whether it was created with a trial version
        /// </summary>
        /// <param name="filePath">mhl file to check</param>
        /// <returns>file to process, folder to verify, is ascmhl, is trial mhl</returns>
        public static (string nextFileToProcess, string sourceFolderToProcess, bool isAsc, bool isMhlTrial) GetMhlDetails(string filePath)
        {
            // Returns false, after logging, if the file cannot be read.
            var isTrialMhl = IsMhlCreatedWithTrialVersion(filePath);
            var sourceFolder = System.IO.Path.GetDirectoryName(filePath);
            // A manifest counts as ASC MHL when its parent folder is named exactly "ascmhl". The
            // comparison is case-sensitive.
            var isAsc = sourceFolder != null && System.IO.Path.GetFileName(sourceFolder) == "ascmhl";

            // For example, X:\Card\ascmhl\0001.mhl leads to X:\Card\ascmhl\ascmhl_chain.xml, and,
            // when that chain exists, the folder to verify is X:\Card.
            var nextFileToProcess = isAsc ? System.IO.Path.Combine(sourceFolder, "ascmhl_chain.xml") : filePath;

            string sourceFolderToProcess;
            // When the chain file is missing, the folder containing the manifest itself, the
            // ascmhl folder, is used instead.
            if (isAsc && System.IO.File.Exists(nextFileToProcess))
            {
                sourceFolderToProcess = System.IO.Path.GetDirectoryName(sourceFolder);
            }
            else
            {
                sourceFolderToProcess = System.IO.Path.GetDirectoryName(filePath);
            }

            // When FileFolderHelper.IsDiskRoot accepts the folder, the drive root of filePath is
            // used without its trailing backslash. For example, X:\ becomes X:.
            if (FileFolderHelper.IsDiskRoot(sourceFolderToProcess))
            {
                sourceFolderToProcess = System.IO.Path.GetPathRoot(filePath).TrimEnd('\\');
            }

            return (nextFileToProcess, sourceFolderToProcess, isAsc, isTrialMhl);
        }

        /// <summary>
        /// Reads lines until one contains "&lt;/tool&gt;" (ignoring case) or the file ends. Only
        /// that closing line is searched for the trial marker, so a file without it returns false.
        /// </summary>
        private static bool IsMhlCreatedWithTrialVersion(string filePath)
        {
            var endOfFileMhlCommentReached = false;
            var readLine = string.Empty;

            var content = new StringBuilder();
            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    while (!endOfFileMhlCommentReached && readLine != null)
                    {
                        readLine = reader.ReadLine();
                        content.AppendLine(readLine);
                        endOfFileMhlCommentReached = readLine != null && readLine.Contains("</tool>", StringComparison.OrdinalIgnoreCase);
                    }
                }

                return readLine != null && readLine.Contains("OffShoot trial", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occured while reading mhl file to determine trial. Message: {ex.Message}");
                return false;
            }
        }

        private async Task IndexSourceFolder()
        {

            ProcessListWithSize fileQueue = null;
            try
            {
                _mhlController = new MhlController(_tokenSource, _fileExists, _getStream, null, null);
                _mhlController.ProgressChanged += MhlController_ProgressChanged;

                // Indexing runs on the thread pool and uses the controller, so manifests found in
                // the folder can load their hashes into it while the scan goes on.
                fileQueue = await Task.Run(() => IOLogic.BuildFileAndFolderQueue(SourceNode, _tokenSource.Token, _mhlController, true));

                // Finalizing is skipped after a cancel, so FileHashes may then be incomplete.
                if (!_tokenSource.IsCancellationRequested)
                {
                    _mhlController.FinalizeMhlProcessing();
                }

                // Leaves out anything whose relative path contains "ascmhl" (ignoring case), such
                // as the manifest folder, so manifest files are not verified as data. The filter
                // is deferred until FillQueueForMhlVerification enumerates it.
                _indexedFiles = fileQueue.ProcessList.OfType<ProcessFile>().Where(file => !file.RelativePath.Contains("ascmhl", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // Indexing stopped by a cancel (Pauze, Cancel, or a manifest error that finishes the
                // job itself) keeps that finish. Any other exception is logged and the job finishes
                // as cancelled with its message.
                if (!_tokenSource.IsCancellationRequested)
                {
                    _logger.Error($"Exception during indexing of {(SourceNode.Paths.Length > 1 ? $"{SourceNode.Paths.Length} items in " : "")}{SourceNode.CommonPath}. Message: {ex.Message}");
                    _tokenSource.Cancel();
                    VerificationProgress = 100;
                    FinishMhlVerificationJob(JobStatus.CANCELED, ex.Message);
                }
            }
        }
    }
}
