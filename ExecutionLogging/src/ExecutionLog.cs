/*
 * Collects the outcome of one source-to-destination transfer into a ProcessReport and, when the
 * job ends, writes that report out through a list of report builders. The constructor prepares the
 * destination folder and picks the builders. Commence stamps the start time, and the Log* methods,
 * called while files are processed, append entries to the report's lists and raise its status.
 * Finish stamps the end time, settles the final status, masks checksums in trial mode and has each
 * builder write its file. Finish returns a map from report name to each builder's result, which
 * GetWarningLog reads afterwards.
 */
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Nodes;
using log4net;
using ExecutionLogging.Interfaces;
using ExecutionLogging.JSON;
using ExecutionLogging.MHL;
using ExecutionLogging.Scratch;
using ExecutionLogging.TXT;
using OffShootSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using IBusinessLogic.Entities.Hash;
using FenleNex.Win.SharedDependencies.HermesController;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;

namespace ExecutionLogging;

public class ExecutionLog : IExecutionLog
{
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Builders run in the order they are added, which is also the order of the keys in the map
    /// Finish returns.
    /// </summary>
    private readonly List<IReportBuilder> _reportImplementations = new List<IReportBuilder>();
    private readonly bool _destinationLogAndMhlEnabled;
    /// <summary>
    /// Filled only by Finish, keyed by builder class name without "Builder". Finish adds to it with
    /// Dictionary.Add, so a second Finish on the same instance throws on the repeated key.
    /// </summary>
    private Dictionary<string, string> _logFiles = new Dictionary<string, string>();
    /// <summary>
    /// Static, so Finish calls on every ExecutionLog instance in the process run one at a time, not
    /// just calls on one instance.
    /// </summary>
    private static readonly object _lock = new object();
    private const string _trialPrefix = "TRIAL-";

    public ProcessReport ProcessReport { get; }

    public ExecutionLog(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved, Guid tranfersGroupId, Guid originalSourceId)
    {
        // The destination folder is created here, so builders writing under destinationNode.Path
        // at Finish find it present.
        ProcessReport = new ProcessReport(sourceNode, destinationNode, tranfersGroupId, originalSourceId);
        ((IFileSystem)destinationNode.Storage).CreateFolderIfNotExists(destinationNode.Path);

        _reportImplementations.Add(new TransferLogBuilder(sourceNode, destinationNode, filesMoved));
        _reportImplementations.Add(new MhlLogBuilder(sourceNode, destinationNode, filesMoved));
        _reportImplementations.Add(new WarningLogBuilder(sourceNode, destinationNode, filesMoved));
        _reportImplementations.Add(new JsonLogBuilder(sourceNode, destinationNode, filesMoved));

        // ScratchBuilder is added only when four things hold: the setting is on, its executable
        // exists, and this destination qualifies. With no ScratchDestinations pattern, only the
        // destination at index 0 qualifies; otherwise only destinations whose storage matches the
        // pattern do.
        if (SettingProvider.Instance.GetValue<bool>("ScratchEnabled"))
        {
            var exeLocation = SettingProvider.Instance.ScratchInstallLocation;
            if (exeLocation != null && File.Exists(exeLocation))
            {
                var destinations = (string)SettingProvider.Instance.GetValue<string>("ScratchDestinations");
                if ((string.IsNullOrEmpty(destinations) && destinationNode.Index == 0)
                    || FileFolderHelper.MatchesSearchPattern(destinationNode.Storage.VolumeName, destinationNode.Storage.Name,  destinationNode.Storage.VolumeName, destinations))
                {
                    _reportImplementations.Add(new ScratchBuilder(sourceNode, destinationNode));
                }
            }
        }

        // Destination-side logs and MHL are off whenever files were moved, whatever the workflow
        // flag says.
        _destinationLogAndMhlEnabled = (sourceNode.WorkFlow.DestinationLogAndMhlEnabled && !filesMoved);
    }

    public static string TransferLogFolder => Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Transfer Logs");
    /// <summary>
    /// Uses local time, while Started and Finished are UTC. The folder name is zero-padded
    /// year-month-day, so month 3 and day 7 become "03" and "07".
    /// </summary>
    public static string TransferLogDayFolder
    {
        get {
            var date = DateTime.Now;
            return Path.Combine(TransferLogFolder, $"{date.Year:D4}-{date.Month:D2}-{date.Day:D2}");
        }
    }
    public static string WarningLogFolder => Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Warning Logs");
    /// <summary>
    /// Same local-date naming as TransferLogDayFolder, under the warning log folder.
    /// </summary>
    public static string WarningLogDayFolder
    {
        get
        {
            var date = DateTime.Now;
            return Path.Combine(WarningLogFolder, $"{date.Year:D4}-{date.Month:D2}-{date.Day:D2}");
        }
    }

    public static string IntegrationsLogFolder => Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Integrations Logs");

    public string DestinationFolder { get; set; }

    public void Commence()
    {
        ProcessReport.Started = DateTime.UtcNow;
        _logger.DebugFormat($"Commence Called {ProcessReport.Started}");
    }

    public Dictionary<string, string> Finish(string destinationRootFolder, HashSet<string> ascmhlScopes, List<HermesParsedClip> clips, JobStatus status)
    {
        lock (_lock)
        {
            ProcessReport.Finished = DateTime.UtcNow;
            _logger.DebugFormat($"Finish Called {ProcessReport.Finished}");

            // Only a status still at SUCCESS becomes SUCCESS_LIMITED on a limited job. STOPPED
            // replaces any status, FAILED included.
            if (ProcessReport.Status == ReportStatus.SUCCESS && status == JobStatus.LIMITED)
                ProcessReport.Status = ReportStatus.SUCCESS_LIMITED;
            else if (status == JobStatus.STOPPED)
                ProcessReport.Status = ReportStatus.STOPPED;

            // Masking happens before any builder runs, so every report written below carries the
            // masked values.
            if(SettingProvider.Instance.InTrial)
            {
                ObscureChecksums(ProcessReport);
            }

            foreach (IReportBuilder reportBuilder in _reportImplementations)
            {
                // TransferLogBuilder gives the key "TransferLog", and WarningLogBuilder gives
                // "WarningLog", the key GetWarningLog looks up.
                string reportName = reportBuilder.GetType().Name.Replace("Builder", string.Empty);
                if (reportBuilder is TransferLogBuilder)
                {
                    // The transfer log gets the destination flag but not the ASC MHL scopes or
                    // clips.
                    _logFiles.Add(reportName, reportBuilder.WriteReport(ProcessReport, destinationRootFolder, _destinationLogAndMhlEnabled));
                }
                else if (reportBuilder is WarningLogBuilder)
                {
                    // The warning log is always written with the destination flag off.
                    _logFiles.Add(reportName, reportBuilder.WriteReport(ProcessReport, destinationRootFolder, false));
                }
                else
                {
                    _logFiles.Add(reportName, reportBuilder.WriteReport(ProcessReport, destinationRootFolder, _destinationLogAndMhlEnabled, ascmhlScopes, clips));
                }
            }
        }

        // Returned outside the lock. The caller gets the same dictionary instance this object
        // keeps.
        return _logFiles;
    }

    /// <summary>
    /// Covers each file list of the report; the HashValues objects are changed in place.
    /// </summary>
    private void ObscureChecksums(ProcessReport report)
    {
        report.Files.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
        report.FailedVerificationFiles.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
        report.SkippedFiles.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
        report.FilteredFiles.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
        report.NotTransferredFiles.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
        report.CouldNotTransferFiles.ForEach(f => f.HashValues = ObscureChecksums(f.HashValues));
    }

    /// <summary>
    /// Replaces each hash field on the given object and returns that same object. A null
    /// LegacyChecksums array stays null.
    /// </summary>
    public static HashValues ObscureChecksums(HashValues hashValues)
    {
        hashValues.CopyReadHash = ObscureChecksum(hashValues.CopyReadHash);
        hashValues.CopyWriteHash = ObscureChecksum(hashValues.CopyWriteHash);
        hashValues.CheckpointHash = ObscureChecksum(hashValues.CheckpointHash);
        hashValues.VerificationSourceHash = ObscureChecksum(hashValues.VerificationSourceHash);
        hashValues.VerificationDestinationHash = ObscureChecksum(hashValues.VerificationDestinationHash);
        hashValues.LegacyChecksums = hashValues.LegacyChecksums?.Select(ObscureChecksum).ToArray();
        return hashValues;
    }


    private static string ObscureChecksum(string hash)
    {
        if (string.IsNullOrEmpty(hash))
            return hash;
        // Drops the first six characters and puts the prefix in front, so "abcdef1234" becomes
        // "TRIAL-1234". A hash of exactly six characters, or a shorter one, becomes just "TRIAL-".
        // Null or empty values pass through unchanged.
        if (hash.Length >= 6)
            return _trialPrefix + hash.Substring(6);
        return _trialPrefix;
    }

    public void LogFileExecutionSuccess(string sourceFileName, bool hidden, DateTime creationTimeUtc,
        DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues,  bool Retry= false)
    {
        // Passes null as the error message, which LogSucces does not use.
        LogSucces(sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, null, Retry);
    }

    public void LogFileTransferFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
    {
        // Failures set FAILED outright, whatever the current status.
        LogFailure(sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, executionFailure, errorMessage, ProcessReport.CouldNotTransferFiles, Retry);
        ProcessReport.Status = ReportStatus.FAILED;
    }

    public void LogFileVerificationFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
    {
        LogFailure(sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, executionFailure, errorMessage, ProcessReport.FailedVerificationFiles, Retry);
        ProcessReport.Status = ReportStatus.FAILED;
    }

    public void LogFileTransferWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed,
        HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
    {
        // Recorded in the same list as transfer failures; only the status change differs. SUCCESS
        // moves to WARNINGS, and FAILED, CANCELED and any other status stay as they are.
        LogFailure(sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, executionFailure, errorMessage, ProcessReport.CouldNotTransferFiles, Retry);
        if(ProcessReport.Status == ReportStatus.SUCCESS)
            ProcessReport.Status = ReportStatus.WARNINGS;
    }

    public void LogFileVerificationWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed,
        HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
    {
        // Same list as verification failures. Status only moves from SUCCESS to WARNINGS.
        LogFailure(sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, executionFailure, errorMessage, ProcessReport.FailedVerificationFiles,  Retry);
        if(ProcessReport.Status == ReportStatus.SUCCESS)
            ProcessReport.Status = ReportStatus.WARNINGS;
    }

    private void LogSucces(string sourceFileName, bool hidden, DateTime creationTimeUtc,
        DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, string errorMessage, bool Retry =false)
    {
        // On a retry, the most recent entry in Files is dropped first, so the new record replaces
        // the one from the previous attempt, provided that attempt was the last file logged here.
        // With Files empty, nothing is removed.
        if (Retry && ProcessReport.Files.Count > 0) {
            ProcessReport.Files.RemoveAt(ProcessReport.Files.Count - 1);
        }
        ProcessReport.Files.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, creationTimeUtc, lastWriteTimeUtc, hidden, hashValues));
    }

    private void LogFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc,
                DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues,
                CopyFileFailureReason executionFailure, string errorMessage, IList<ProcessedFile> files,  bool Retry=false)
    {
        // Same retry rule as LogSucces, applied to whichever list the caller passes in.
        if (Retry && files.Count > 0) {
            files.RemoveAt(files.Count-1);
        }
        files.Add(new ProcessedFile(sourceFileName, destinationFileName, bytesProcessed, creationTimeUtc, lastWriteTimeUtc, hidden, hashValues, executionFailure, errorMessage));
    }

    /// <summary>
    /// Marks the whole job failed without recording any file.
    /// </summary>
    public void LogFailure()
    {
        ProcessReport.Status = ReportStatus.FAILED;
    }

    public void LogCanceled()
    {
        ProcessReport.Status = ReportStatus.CANCELED;
    }

    public void LogSkippedExisting(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long sourceFileSize)
    {
        // Skipping an existing file is not treated as a warning: status is untouched, and the
        // entry carries empty HashValues.
        ProcessReport.SkippedFiles.Add(new ProcessedFile(sourceFileName, destinationFileName, sourceFileSize, creationTimeUtc, lastWriteTimeUtc, hidden, new HashValues()));
    }

    public void LogSkipped(string sourcePath, bool hidden, CopyFileFailureReason reason, string errorMessage)
    {
        ProcessReport.SkippedFiles.Add(new ProcessedFile(sourcePath, string.Empty, 0, hidden, reason, errorMessage));
        // Other skips do raise SUCCESS to WARNINGS.
        if (ProcessReport.Status == ReportStatus.SUCCESS)
            ProcessReport.Status = ReportStatus.WARNINGS;
    }

    public void LogFilteredFile(string sourceFileName, long sourceFileSize, bool hidden)
    {
        // Filtered files leave the status unchanged.
        ProcessReport.FilteredFiles.Add(new ProcessedFile(sourceFileName, string.Empty, sourceFileSize, hidden, CopyFileFailureReason.FILTERED, ""));
    }

    public void LogFilteredFolder(string sourcePath)
    {
        ProcessReport.FilteredFolders.Add(sourcePath);
    }

    public void LogMissingFolder(string missingFolder)
    {
        ProcessReport.MissingFolders.Add(missingFolder);
    }

    public void LogMissingFile(string missingFile)
    {
        ProcessReport.MissingFiles.Add(missingFile);
    }

    public void LogModifiedFile(string modifiedFile)
    {
        ProcessReport.ModifiedFiles.Add(modifiedFile);
    }

    public string GetWarningLog(out int missingFolderCount, out int missingFileCount, out int modifiedFileCount)
    {
        // The folder count is the size of what WarningLogBuilder.GetOnlyEmptyMissingEndPaths
        // returns for the missing folders and files, not the raw number of missing folders.
        missingFolderCount = WarningLogBuilder.GetOnlyEmptyMissingEndPaths(ProcessReport.MissingFolders.ToList(), ProcessReport.MissingFiles.ToList()).Count;
        missingFileCount = ProcessReport.MissingFiles.Count;
        modifiedFileCount = ProcessReport.ModifiedFiles.Count;

        // The path is present only after Finish has run; before that, this returns null.
        return _logFiles.TryGetValue("WarningLog", out string path) ? path : null;
    }

    public void LogNotTransferred(string sourceFileName, long fileSize, bool hidden, string destinationFileName)
    {
        // Both timestamps are DateTime.MinValue for files that were not transferred.
        ProcessReport.NotTransferredFiles.Add(new ProcessedFile(sourceFileName, destinationFileName, fileSize, DateTime.MinValue, DateTime.MinValue, hidden, new HashValues()));
    }
}
