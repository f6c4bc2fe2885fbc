/*
 * Gathers the results of checking files against an MHL file into a ProcessMhlVerificationReport,
 * then writes it out through one or two builders when the check ends. The constructor always adds
 * MhlVerificationLogBuilder and adds AscMhlVerificationLogBuilder only for ASC_MHL. Commence
 * stamps the start time, and each Log* method appends one ProcessedMhlVerificationFile to the
 * matching list. Finish stamps the end time, applies cancellation and has each builder write,
 * returning a map from report name to result.
 */
using ExecutionLogging.Interfaces;
using ExecutionLogging.MHL;
using ExecutionLogging.TXT;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OffShootSettings;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;

namespace ExecutionLogging;

public class MhlVerificationExecutionLog : IMhlVerificationExecutionLog
{
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly List<IMhlReportBuilder> _reportImplementations = new List<IMhlReportBuilder>();
    /// <summary>
    /// Keyed by builder class name without "Builder", so the keys are "MhlVerificationLog" and
    /// "AscMhlVerificationLog". Finish uses Dictionary.Add, so a second Finish on the same instance
    /// throws on the repeated key.
    /// </summary>
    private Dictionary<string, string> _logFiles = new Dictionary<string, string>();
    /// <summary>
    /// Static, so Finish runs one at a time across all instances of this class.
    /// </summary>
    private static readonly object _lock = new object();

    public ProcessMhlVerificationReport ProcessMhlVerificationReport { get; }

    public MhlVerificationExecutionLog(MHLType mhlType, string mhlFilePath, string sourceFolder, string volumeLabel, SourceNode sourceNode)
    {
        ProcessMhlVerificationReport = new ProcessMhlVerificationReport(mhlFilePath);
        _reportImplementations.Add(new MhlVerificationLogBuilder(mhlType, mhlFilePath, sourceNode));
        if (mhlType == MHLType.ASC_MHL)
            _reportImplementations.Add(new AscMhlVerificationLogBuilder(mhlFilePath, sourceNode));
    }

    public static string MhlVerificationLogFolder => Path.Combine(SettingProvider.OffShootApplicationDataFolder, "MHL Verification Logs");
    /// <summary>
    /// Local date, zero-padded as year-month-day, while Started and Finished are UTC.
    /// </summary>
    public static string MhlVerificationLogDayFolder
    {
        get
        {
            var date = DateTime.Now;
            return Path.Combine(MhlVerificationLogFolder, $"{date.Year:D4}-{date.Month:D2}-{date.Day:D2}");
        }
    }

    public void Commence()
    {
        ProcessMhlVerificationReport.Started = DateTime.UtcNow;
        _logger.DebugFormat($"Commence Called {ProcessMhlVerificationReport.Started}");
    }

    public void LogCanceled()
    {
        // Later Log* calls that set WARNINGS overwrite this. Finish sets CANCELED again only when
        // the job status passed in is CANCELED.
        ProcessMhlVerificationReport.Status = ReportStatus.CANCELED;
    }

    public void LogFileCouldNotBeVerifed(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage)
    {
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, reason, errorMessage);
        ProcessMhlVerificationReport.CouldNotVerifyFiles.Add(processedFile);
        // Every outcome method except LogFileVerified assigns WARNINGS without checking the
        // current status, so it can replace an earlier CANCELED.
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }

    public void LogFileVerificationFailure(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage)
    {
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, reason, errorMessage);
        ProcessMhlVerificationReport.FailedVerificationFiles.Add(processedFile);
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }

    public void LogFileMissing(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize, VerificationFailureReason reason, string errorMessage)
    {
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, reason, errorMessage);
        ProcessMhlVerificationReport.MissingFiles.Add(processedFile);
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }
    public void LogFileMovedOrRenamed(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize, string movedOrRenamedFileName)
    {
        // The entry carries the file's new name alongside the name under which it was expected.
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, movedOrRenamedFileName);
        ProcessMhlVerificationReport.MovedOrRenamedFiles.Add(processedFile);
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }
    public void LogFileAdded(string sourceFileName,  HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize)
    {
        // Added files carry no moved-or-renamed name.
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, null);
        ProcessMhlVerificationReport.AddedFiles.Add(processedFile);
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }
    public void LogFileVerified(string sourceFileName, HashTypeEnum hashType, string hash, DateTime creationDate, DateTime modificationDate, string expectedHash, long expectedFileSize)
    {
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, hash, creationDate, modificationDate, expectedHash, expectedFileSize, null);
        // A verified file is the only outcome that leaves the status unchanged.
        ProcessMhlVerificationReport.Files.Add(processedFile);
    }

    public void LogFileNotVerified(string sourceFileName, HashTypeEnum hashType, VerificationFailureReason reason, string errorMessage)
    {
        // Uses the short constructor, so no hash, dates or expected values are recorded for this
        // entry.
        var processedFile = new ProcessedMhlVerificationFile(sourceFileName, hashType, reason, errorMessage);
        ProcessMhlVerificationReport.NotVerifiedFiles.Add(processedFile);
        ProcessMhlVerificationReport.Status = ReportStatus.WARNINGS;
    }

    public Dictionary<string, string> Finish(JobStatus status)
    {
        lock (_lock)
        {
            ProcessMhlVerificationReport.Finished = DateTime.UtcNow;
            _logger.DebugFormat($"Finish Called {ProcessMhlVerificationReport.Finished}");
            // Only CANCELED is mapped. Any other job status keeps whatever status the Log* calls
            // left.
            if (status == JobStatus.CANCELED)
                ProcessMhlVerificationReport.Status = ReportStatus.CANCELED;

            foreach (IMhlReportBuilder reportBuilder in _reportImplementations)
            {
                string reportName = reportBuilder.GetType().Name.Replace("Builder", string.Empty);
                if (reportBuilder is MhlVerificationLogBuilder)
                {
                    // The plain MHL builder receives null for the scopes argument, while the ASC
                    // MHL builder below receives an empty set.
                    _logFiles.Add(reportName, reportBuilder.WriteReport(ProcessMhlVerificationReport, null));
                }
                else if (reportBuilder is AscMhlVerificationLogBuilder)
                {
                    _logFiles.Add(reportName, reportBuilder.WriteReport(ProcessMhlVerificationReport, new HashSet<string>()));
                }
            }
        }

        // Returns the same dictionary instance this object holds.
        return _logFiles;
    }
}
