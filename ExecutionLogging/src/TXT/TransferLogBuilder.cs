/*
 * Writes a plain-text transfer or move report for one ProcessReport into the transfer log day
 * folder, then optionally copies it into the destination's "Transfer Logs" folder and to an extra
 * location read from settings. WriteReport drives the work. It writes a summary header, numbers
 * the files of every result list, adds a status line (with a reason for warnings or failures), and
 * then writes one section per file category through WriteReportSection, which formats each entry
 * with BuildProcessedFileLog. The inherited _filesMoved flag switches the wording between moved
 * and transferred throughout. Indexes are stored on the report's file objects before any section
 * is written, and every entry prints them.
 */
namespace ExecutionLogging.TXT
{
    using IBusinessLogic.Entities.Nodes;
    using IBusinessLogic.Entities.Storage;
    using ExecutionLogging.Interfaces;
    using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
    using FenleNex.Win.SharedDependencies.Utilities.Collection;
    using FenleNex.Win.SharedDependencies.Utilities.Enums;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using OffShootSettings;
    using System.Text;
    using System.Diagnostics.CodeAnalysis;
    using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
    using FenleNex.Win.SharedDependencies.Utilities.Formatting;

    /// <summary>
    /// Text report builder that relies on members inherited from LogBuilderBase: _sourceNode,
    /// _destinationNode, _filesMoved, _logger, VersionInfo, BuildFileName and CopyToFolder.
    /// </summary>
    internal class TransferLogBuilder : LogBuilderBase
    {
        /// <summary>
        /// Passes both nodes and the moved flag to the base class unchanged and adds no state of
        /// its own.
        /// </summary>
        public TransferLogBuilder(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved) : base(sourceNode, destinationNode, filesMoved)
        {
        }

        // deriving assemblies are responsible to override correct folder, base just choses the location from setting but filename should always be same!
        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null, List<HermesParsedClip> clips = null)
        {
            // The null check sits outside the try below, so this exception reaches the caller,
            // while failures during writing are only logged.
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }
            // The file name comes from BuildFileName with the app name plus " Log - " as prefix
            // and ".txt" as extension, and EnsureValidFileName combines it with the day folder.
            string transferLogFullPath = FilenameFormatting.EnsureValidFileName(ExecutionLog.TransferLogDayFolder, BuildFileName(SettingProvider.Instance.AppName + " Log - ", ".txt"));
            _logger.DebugFormat($"Writing report {transferLogFullPath}");

            // Any exception from folder creation, writing or copying is logged and swallowed. The
            // path is still returned, so a caller can get a path to a file that was only partly
            // written or never created.
            try
            {
                // The folder must exist before the StreamWriter opens the path, because opening a
                // file in a missing directory throws.
                FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.TransferLogDayFolder);
                // The using block flushes and closes the file before the copies below read it from
                // disk.
                using (var frpstream = new StreamWriter(transferLogFullPath))
                {
                    frpstream.Write(BuildHeader(report, finaldestinationRootFolder));

                    // Apply file indexing counter for each FileProcessedArray
                    ApplyFileIndexing(report);

                    // For WARNINGS or FAILED a reason line may follow the status line. For
                    // example, if the chosen failed file's message is "Access denied ", the output
                    // is "Reason: Access denied". The line is left out when no reason is found.
                    if (report.Status.In(ReportStatus.WARNINGS, ReportStatus.FAILED))
                    {
                        frpstream.WriteLine($"Status: {report.Status.GetEnumDescription()}");
                        var reason = GetWarningsOrFailedReason(report.CouldNotTransferFiles, report.FailedVerificationFiles);
                        if (!string.IsNullOrEmpty(reason))
                        {
                            frpstream.WriteLine($"Reason: {reason}");
                        }
                    }
                    else
                    {
                        frpstream.WriteLine($"Status: {report.Status.GetEnumDescription()}");
                    }

                    // Each legacy checksum type configured on the source workflow becomes a label
                    // made of its enum description followed by " hash: ". BuildProcessedFileLog
                    // pairs label i with the file's legacy checksum value at the same position.
                    var legacyChecksums = _sourceNode.WorkFlow.LegacyChecksums.Select(lchs => lchs.GetEnumDescription() + " hash: ").ToArray();
                    // Sections are written in a fixed order: could not transfer, failed
                    // verification, visible transferred or moved files, skipped, filtered, not
                    // transferred, then the hidden variants. Only the first three calls leave
                    // useClipReviewValues at true, so clip review values print only there. Each
                    // list is wrapped in a single-item collection expression to match the
                    // parameter type, and a section with no files writes nothing.
                    WriteReportSection(frpstream, [report.CouldNotTransferFiles], _filesMoved ? "Could not move" : "Could not transfer", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.COULD_NOT_TRANSFER);
                    WriteReportSection(frpstream, [report.FailedVerificationFiles], "Failed verification", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.FAILED_VERIFICATION);
                    // Transferred files are split on Hidden, so hidden ones appear only in the
                    // separate hidden section written further down.
                    WriteReportSection(frpstream, [report.Files.Where(file => !file.Hidden)], _filesMoved ? "Moved files" : "Transferred files", report, finaldestinationRootFolder, legacyChecksums, _filesMoved ? FileProcessType.MOVED : FileProcessType.TRANSFERRED);
                    WriteReportSection(frpstream, [report.SkippedFiles], "Skipped files", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.SKIPPED, false);
				WriteReportSection(frpstream, [report.FilteredFiles], "Filtered files", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.FILTERED, false);
                    WriteReportSection(frpstream, [report.NotTransferredFiles], "Not transferred", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.NOT_TRANSFERRED, false);
                    WriteReportSection(frpstream, [report.Files.Where(file => file.Hidden)], _filesMoved ? "Moved hidden files" : "Transferred hidden files", report, finaldestinationRootFolder, legacyChecksums, _filesMoved ? FileProcessType.MOVED : FileProcessType.TRANSFERRED, false);
                    WriteReportSection(frpstream, [report.SkippedFiles.Where(file => file.Hidden)], "Skipped hidden files", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.SKIPPED, false);
                    WriteReportSection(frpstream, [report.FilteredFiles.Where(file => file.Hidden)], "Filtered hidden files", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.FILTERED, false);
                    WriteReportSection(frpstream, [report.NotTransferredFiles.Where(file => file.Hidden)], "Not transferred hidden files", report, finaldestinationRootFolder, legacyChecksums, FileProcessType.NOT_TRANSFERRED, false);
                }

                // The copy goes under report.Destination, not under finaldestinationRootFolder.
                if (writeToDestinationFolder)
                {
                    var destinationTransferLogsFolder = Path.Combine(report.Destination, "Transfer Logs");
                    CopyToFolder(destinationTransferLogsFolder, transferLogFullPath);
                }

                // When the ExtraLogLocation setting is null, empty or whitespace, this second copy
                // is skipped.
                var extraLogLocation = SettingProvider.Instance.GetValue<string>("ExtraLogLocation");
                if (!string.IsNullOrWhiteSpace(extraLogLocation))
                {
                    CopyToFolder(extraLogLocation, transferLogFullPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in WriteReport, Message: {ex.Message}");
            }
            // The returned path is the day-folder file, never one of the copies.
            return transferLogFullPath;
        }

        /// <summary>
        /// Takes a collection of file sequences so that several lists can share one header. If no
        /// sequence has an item, it returns before writing the header, so empty categories leave no
        /// trace. The sequences may be enumerated twice, once by Any and once by the loop.
        /// </summary>
        private void WriteReportSection(StreamWriter fileStreamWriter, IEnumerable<IEnumerable<ProcessedFile>> fileLists, string headerText, ProcessReport report, string finaldestinationRootFolder, string[] legacyChecksums, FileProcessType processType, bool useClipReviewValues = true)
        {
            if (!fileLists.Any(fileList => fileList.Any()))
            {
                return;
            }

            fileStreamWriter.Write(BuildHeader("-- " + headerText + " --"));

            foreach (var fileList in fileLists)
            {
                foreach (var file in fileList)
                {
                    // The variable is reset for every file, and a failed TryGetValue leaves it
                    // null, so a file with no matching entry prints no review block.
                    Dictionary<string, string> clipReviewValues = null;

                    if (useClipReviewValues && report.ClipReviewValues != null)
                    {
                        // Review values are keyed by the file's full FileNameSource, not by its
                        // bare file name.
                        report.ClipReviewValues.TryGetValue(file.FileNameSource, out clipReviewValues);
                    }

                    fileStreamWriter.Write(BuildProcessedFileLog(report.CommonSourcePath, finaldestinationRootFolder, file, legacyChecksums, clipReviewValues, processType));
                }
            }
        }

        /// <summary>
        /// Builds the summary header. The hidden suffix adds up the hidden files in Files and in
        /// FailedVerificationFiles. For example, 2 hidden transferred files and 1 hidden failed
        /// file append " (3 hidden)" to the total files line.
        /// </summary>
        private string BuildHeader(ProcessReport report, string finaldestinationRootFolder)
        {
            string postfixHiddenFiles = string.Empty;
            if (report.Files.Where(file => file.Hidden).Count() > 0
                || report.FailedVerificationFiles.Where(file => file.Hidden).Count() > 0)
            {
                postfixHiddenFiles = $" ({report.Files.Where(file => file.Hidden).Count() + report.FailedVerificationFiles.Where(file => file.Hidden).Count()} hidden)";
            }

            string postfixHiddenSkippedFiles = string.Empty;
            if (report.SkippedExistingHiddenFileCount > 0)
            {
                postfixHiddenSkippedFiles = $" ({report.SkippedExistingHiddenFileCount} hidden)";
            }

            // The header starts with the base class VersionInfo text, followed by two line breaks.
            var header = new StringBuilder(VersionInfo);
            header.AppendLine();
            header.AppendLine();

            // The trial banner takes precedence over the 1 GB mode banner, so at most one banner
            // is written.
            if (SettingProvider.Instance.InTrial)
            {
                header.AppendLine("------------------------------------------------------------------");
                header.AppendLine();
                header.AppendLine("Created with an OffShoot trial license - for demo purposes only!");
                header.AppendLine();
                header.AppendLine("------------------------------------------------------------------");
                header.AppendLine();
            }
            else if (SettingProvider.Instance.IsOneGBMode)
            {
                header.AppendLine("-------------------------------------------------");
                header.AppendLine();
                header.AppendLine("CREATED WITH 1 GB MODE");
                header.AppendLine("Get a license: https://vendor.example/store/offshoot");
                header.AppendLine();
                header.AppendLine("-------------------------------------------------");
                header.AppendLine();
            }

            // One source is written on a single line. Any other count, including zero, writes
            // "Sources:" followed by one dash line per source.
            if (report.Sources.Length == 1)
            {
                header.AppendLine($"Source: {report.SourceVolume} {report.Sources[0]}");
            }
            else
            {
                header.AppendLine("Sources:");
                foreach (string headerSource in report.Sources)
                {
                    header.AppendLine($"- {report.SourceVolume} {headerSource}");
                }
            }

            header.AppendLine($"Destination: {report.DestinationVolume} {finaldestinationRootFolder}");
            header.AppendLine();

            if (!String.IsNullOrEmpty(report.PresetName))
            {
                header.AppendLine($"Preset: {report.PresetName}");
            }

            if (report.SourceReviewFields != null)
            {
                report.SourceReviewFields.ToList().ForEach(srf =>
                {
                    header.AppendLine($"{srf.Key}: {srf.Value}");
                });
            }

            // The blank line after the preset and the review fields is written only when a preset
            // name exists, so review fields without a preset run straight into the "Started:"
            // line.
            if (!string.IsNullOrEmpty(report.PresetName))
            {
                header.AppendLine();
            }

            // Start and finish times are converted to local time for display.
            header.AppendLine($"Started: {report.Started.ToLocalTime()}");
            header.AppendLine($"Finished: {report.Finished.ToLocalTime()}");
            // The duration is rounded to one decimal place, so 12.46 seconds prints as "12.5
            // seconds".
            header.AppendLine($"Duration: {Math.Round(report.Duration.TotalSeconds, 1)} seconds");
            header.AppendLine();

            // Move reports leave out the hash type and verification mode lines that copy reports
            // include.
            if (_filesMoved)
            {
                header.AppendLine($"Total Files Moved: {report.TransferredFileCount}{postfixHiddenFiles}");
                header.AppendLine($"Total Size: {ByteFormatting.FormatAsExplorerFileSize(report.TotalNumberOfBytesTransferred)} ({report.TotalNumberOfBytesTransferred} Bytes)");
                header.AppendLine();
            }
            else
            {
                header.AppendLine($"Total Files Transferred: {report.TransferredFileCount}{postfixHiddenFiles}");
                header.AppendLine($"Total Size: {ByteFormatting.FormatAsExplorerFileSize(report.TotalNumberOfBytesTransferred)} ({report.TotalNumberOfBytesTransferred} Bytes)");

                // Only the first hash type is shown, even when several are configured.
                if (report.HashTypes.Length > 0)
                {
                    header.AppendLine($"Hash type: {report.HashTypes[0].GetEnumDescription()}");
                }

                // Shows the checkpoint mode description when checkpoints are enabled, and
                // "Transfer" otherwise.
                header.AppendLine($"Verification mode: {(report.CheckpointEnabled ? report.CheckpointMode.GetEnumDescription() : "Transfer")}");
                header.AppendLine();
            }

            // The already-on-destination block appears only when at least one existing file was
            // skipped.
            if (report.SkippedExistingCount > 0)
            {
                header.AppendLine($"Total Files already on Destination: {report.SkippedExistingCount}{postfixHiddenSkippedFiles}");
                header.AppendLine($"Total Size: {ByteFormatting.FormatAsExplorerFileSize(report.TotalNumberOfBytesSkipped)} ({report.TotalNumberOfBytesSkipped} Bytes)");
                header.AppendLine();
            }

            if (report.FilteredFiles.Count > 0)
            {
                header.AppendLine($"Total Files Filtered: {report.FilteredFiles.Count}");
                header.AppendLine();
            }

            return header.ToString();
        }

        /// <summary>
        /// Writes a section title: a blank line and then the given text, for example "-- Skipped
        /// files --".
        /// </summary>
        private string BuildHeader(string headerToBuild)
        {
            StringBuilder header = new StringBuilder();
            header.AppendLine();
            header.AppendLine(headerToBuild);

            return header.ToString();
        }

        /// <summary>
        /// Formats one file entry: its index and file name, its relative path, its size, a status
        /// that depends on the section type, and any clip review values.
        /// </summary>
        private string BuildProcessedFileLog(string commonSourcePath, string finaldestinationRootFolder, ProcessedFile file, string[] legacyChecksums, Dictionary<string, string> clipReviewValues, FileProcessType fileProcessType)
        {
            StringBuilder sb = new StringBuilder();
            string headerDescription;

            try
            {
                // If Path.GetFileName rejects the string with an ArgumentException, the fallback
                // takes the text after the last directory separator. "C:\clips\A001.mov" gives
                // "A001.mov". With no separator, LastIndexOf returns -1 and the whole string is
                // kept.
                headerDescription = string.IsNullOrEmpty(file.FileNameSource) ? string.Empty : Path.GetFileName(file.FileNameSource);
            }
            catch (ArgumentException)
            {
                headerDescription = file.FileNameSource.Substring(file.FileNameSource.LastIndexOf(Path.DirectorySeparatorChar) + 1, file.FileNameSource.Length - file.FileNameSource.LastIndexOf(Path.DirectorySeparatorChar) - 1);
            }

            sb.AppendLine();
            sb.AppendLine($"#{file.Index}: {headerDescription}");

            // Without a destination path, the entry shows the source name with the common source
            // path removed. With one, the entry shows the destination path made relative to the
            // root folder.
            if (string.IsNullOrEmpty(file.FullPathName))
            {
                //So file.FullPathName will be null in case we couldn't even gather a file list
                sb.AppendLine($"Path: {file.FileNameSource.Replace(commonSourcePath, string.Empty).TrimStart(Path.DirectorySeparatorChar)}");
            }
            else
            {
                // The root is stripped by character count, not by comparing text, so FullPathName
                // must start with finaldestinationRootFolder. For example, root "D:\Dest" and path
                // "D:\Dest\Card1\A.mov" give "Card1\A.mov".
                sb.AppendLine($"Path: {file.FullPathName.Remove(0, finaldestinationRootFolder.Length).TrimStart(Path.DirectorySeparatorChar)}");
            }
            sb.AppendLine($"Size: {file.FileSize} bytes");


            // Each section type sets its own status line. MOVED prints no hash lines, and a type
            // with no case here writes no status line at all.
            switch (fileProcessType)
            {
                case FileProcessType.COULD_NOT_TRANSFER:
                    // The file's ErrorMessage is preferred, and the FailureReason enum name is
                    // used only when the message is null.
                    sb.AppendLine($"Status: skipped ({file.ErrorMessage ?? file.FailureReason.Value.ToString()})");
                    break;
                case FileProcessType.SKIPPED:
                    sb.AppendLine($"Status: skipped (already on destination)");
                    break;
                case FileProcessType.FILTERED:
                    // A zero-byte file filtered for an S3 destination is reported as unsupported
                    // there. Every other filtered file is attributed to the organize settings.
                    if (_destinationNode.Storage.StorageType == StorageType.S3 && file.FileSize == 0)
                    {
                        sb.AppendLine($"Status: filtered (unsupported on S3)");
                    }
                    else
                    {
                        sb.AppendLine($"Status: filtered (due to organize settings)");
                    }
                    break;
                case FileProcessType.TRANSFERRED:
                    {
                        // The hash line is written only when a copy-read hash was recorded.
                        if (!string.IsNullOrEmpty(file.HashValues.CopyReadHash))
                        {
                            sb.AppendLine($"Hash: {file.HashValues.CopyReadHash}");
                        }

                        // The loop runs over the label array, and each label is matched by
                        // position with the file's legacy checksum values.
                        if (file.HashValues.LegacyChecksums?.Length > 0)
                        {
                            for (int i = 0; i < legacyChecksums.Length; i++)
                            {
                                sb.AppendLine($"{legacyChecksums[i]}{file.HashValues.LegacyChecksums[i]}");
                            }
                        }

                        // Files in the transferred section are always reported as verified.
                        sb.AppendLine("Status: verified");
                        break;
                    }
                case FileProcessType.FAILED_VERIFICATION:
                    if (!string.IsNullOrEmpty(file.HashValues.CopyReadHash))
                    {
                        sb.AppendLine($"Hash: {file.HashValues.CopyReadHash}");
                    }

                    if (file.HashValues.LegacyChecksums?.Length > 0)
                    {
                        for (int i = 0; i < legacyChecksums.Length; i++)
                        {
                            sb.AppendLine($"{legacyChecksums[i]}{file.HashValues.LegacyChecksums[i]}");
                        }
                    }

                    // Trailing CR and LF characters are trimmed so the message does not add blank
                    // lines inside the entry.
                    sb.AppendLine($"Status: {file.ErrorMessage.TrimEnd('\r', '\n')}");
                    break;
                case FileProcessType.MOVED:
                    sb.AppendLine("Status: moved");
                    break;
                case FileProcessType.NOT_TRANSFERRED:
                    sb.AppendLine("Status: not transferred (Copy process did not reach this file)");
                    break;
            }

            // Review values follow a blank line, one "key: value" per line, in the dictionary's
            // enumeration order.
            if (clipReviewValues is not null)
            {
                sb.AppendLine();
                foreach (KeyValuePair<string, string> csv in clipReviewValues)
                {
                    sb.AppendLine($"{csv.Key}: {csv.Value}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Takes the last file with a FailureReason from each list, then returns the trimmed
        /// ErrorMessage of the pick with the latest ProcessDate. For example, if list A's pick is
        /// dated 10:02 and list B's is dated 10:05, B's message is returned. It returns an empty
        /// string when no list has a failed file.
        /// </summary>
        private string GetWarningsOrFailedReason(params IList<ProcessedFile>[] processedFiles)
        {
            List<ProcessedFile> failedlist = new List<ProcessedFile>();
            foreach (var list in processedFiles)
            {
                if (list.Count > 0)
                {
                    // An exception while scanning one list is swallowed and only skips that list's
                    // candidate.
                    try
                    {
                        var failedfiles = list.LastOrDefault(file => file.FailureReason.HasValue);
                        if (failedfiles != null)
                        {
                            failedlist.Add(failedfiles);
                        }
                    }
                    catch
                    {
                        // do nothing
                    }
                }
            }

            // OrderBy is a stable sort, so when ProcessDate values tie, Last picks the candidate
            // from the later list.
            return failedlist.Count > 0 ? failedlist.OrderBy(file => file.ProcessDate).Last().ErrorMessage.Trim() : string.Empty;
        }

        /// <summary>
        /// Numbers files from 1 upward across the lists, in the same order that WriteReport writes
        /// its sections. For example, 2 could-not-transfer files, 1 failed file and 3 transferred
        /// files get 1–2, 3 and 4–6. Hidden sections draw from these same lists, so they print the
        /// numbers already assigned here.
        /// </summary>
        private static void ApplyFileIndexing(ProcessReport report)
        {
            int counter = 1;
            report.CouldNotTransferFiles.ForEach(file => file.Index = counter++);
            report.FailedVerificationFiles.ForEach(file => file.Index = counter++);
            report.Files.ForEach(file => file.Index = counter++);
            report.SkippedFiles.ForEach(file => file.Index = counter++);
            report.FilteredFiles.ForEach(file => file.Index = counter++);
            report.NotTransferredFiles.ForEach(file => file.Index = counter++);
        }
    }
}
