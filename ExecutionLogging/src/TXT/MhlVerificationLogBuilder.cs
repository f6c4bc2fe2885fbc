/*
 * Writes a plain-text MHL verification report into the verification log day folder and returns the
 * report's path. WriteReport numbers the files of seven report lists in one running sequence. It
 * then writes a header with timing, counts, size and hash types, a status line, and one section
 * per non-empty list, in the same order as the numbering. File paths are printed relative to the
 * source node's common path. Any exception inside the try block is logged and not rethrown, so the
 * returned path may name a partial or missing file.
 */
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using OffShootSettings;

namespace ExecutionLogging.TXT
{
    internal class MhlVerificationLogBuilder :
        MhlVerificationLogBuilderBase
    {
        /// <summary>
        /// Set once in the constructor; only MHLSeed adds the renamed/moved and added counts to the
        /// header.
        /// </summary>
        private MHLType _mhlType;
        public MhlVerificationLogBuilder(MHLType mhlType, string mhlFilePath, SourceNode sourceNode) :
            base(mhlFilePath, sourceNode)
        {
            _mhlType = mhlType;
        }

        public override string WriteReport(ProcessMhlVerificationReport report, HashSet<string>? mhlScopes = null)
        {
            if (report == null)
            {
                throw new ArgumentNullException($"The provided report is null");
            }

            // The name is computed before the try block, so the same path is returned whether
            // writing succeeds or fails.
            var reportName = FilenameFormatting.EnsureValidFileName(
                MhlVerificationExecutionLog.MhlVerificationLogDayFolder,
                BuildFileName($"{SettingProvider.Instance.AppName} MHL Verification Log - ", ".txt"));

            try
            {
                FileFolderHelper.CreateFolderIfNotExists(MhlVerificationExecutionLog.MhlVerificationLogDayFolder);

                // This order must match the order of the WriteSection calls below, or the indices
                // will not rise down the written report.
                var allFiles = new[]
                {
                    report.CouldNotVerifyFiles,
                    report.FailedVerificationFiles,
                    report.MissingFiles,
                    report.MovedOrRenamedFiles,
                    report.AddedFiles,
                    report.Files,
                    report.NotVerifiedFiles
                };

                // Indices are assigned to the file objects themselves, before any section is
                // written.
                ApplyFileIndexing(allFiles);

                using (var fileStreamWriter = new StreamWriter(reportName))
                {
                    fileStreamWriter.Write(BuildHeader(report));
                    fileStreamWriter.WriteLine($"Status: {EnumHelper.GetEnumDescription(report.Status)}");
                    WriteSection(report.CouldNotVerifyFiles, fileStreamWriter, $"Could not verify");
                    WriteSection(report.FailedVerificationFiles, fileStreamWriter, $"Verification failed");
                    WriteSection(report.MissingFiles, fileStreamWriter, $"Missing files");
                    WriteSection(report.MovedOrRenamedFiles, fileStreamWriter, $"Renamed/Moved files");
                    WriteSection(report.AddedFiles, fileStreamWriter, $"Added files");
                    WriteSection(report.Files, fileStreamWriter, $"Verification successful");
                    WriteSection(report.NotVerifiedFiles, fileStreamWriter, $"Not verified");

                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller still gets reportName back.
                _logger.Error($"Exception occurred in {nameof(WriteReport)}, Message: {ex.Message}");
            }

            return reportName;
        }

        /// <summary>
        /// Numbers every file with one counter across all lists, starting at 1: lists of 2, 0 and 3
        /// files get 1–2, nothing, then 3–5. Empty lists use no numbers.
        /// </summary>
        private static void ApplyFileIndexing(params IEnumerable<ProcessedMhlVerificationFile>[] fileLists)
        {
            var index = 1; // start from 1

            foreach (var fileList in fileLists)
            {
                foreach (var file in fileList)
                {
                    file.Index = index++;
                }
            }
        }

        private void WriteSection(IEnumerable<ProcessedMhlVerificationFile> processedMhlVerificationFiles, StreamWriter fileStreamWriter, string header)
        {
            // An empty list writes nothing at all, not even its section header.
            if (processedMhlVerificationFiles.Count() > 0)
            {
                // BuildHeader puts a blank line before the "-- name --" line, and WriteLine adds
                // another blank line after it.
                fileStreamWriter.Write(BuildHeader("-- " + header+ " --"));
                fileStreamWriter.WriteLine();
                foreach (var file in processedMhlVerificationFiles)
                {
                    fileStreamWriter.Write(BuildProcessedFileLog(file));
                }
            }
        }

        private string BuildProcessedFileLog(ProcessedMhlVerificationFile file)
        {
            var fileLog = new StringBuilder();

            // Moved or renamed entries show the new path first and the manifest path in brackets.
            // Both drop the source common path and the leading path separator, so they read relative to
            // the source.
            if (string.IsNullOrEmpty(file.MovedOrRenamedFileNameSource))
            {
                // Replace removes every occurrence of the common path, not only a leading one.
                // With common path C:\Card, C:\Card\A\clip.mov becomes A\clip.mov.
                fileLog.AppendLine($"{file.FileNameSource.Replace(_sourceNode.CommonPath, string.Empty).TrimStart(Path.DirectorySeparatorChar)}");
            }
            else
            {
                // The current path comes first, then two spaces and the manifest path in brackets,
                // both made relative in the same way.
                fileLog.AppendLine($"{file.MovedOrRenamedFileNameSource.Replace(_sourceNode.CommonPath, string.Empty).TrimStart(Path.DirectorySeparatorChar)}  ({file.FileNameSource.Replace(_sourceNode.CommonPath, string.Empty).TrimStart(Path.DirectorySeparatorChar)})");
            }

            return fileLog.ToString();
        }

        /// <summary>
        /// Returns a blank line followed by the given text on its own line.
        /// </summary>
        private string BuildHeader(string headerToBuild)
        {
            var headerText = new StringBuilder();

            headerText.AppendLine();
            headerText.AppendLine(headerToBuild);

            return headerText.ToString();
        }
        private string BuildHeader(ProcessMhlVerificationReport report)
        {
            // Starts with the base class's VersionInfo; the first AppendLine ends that line and
            // the second leaves a blank line.
            var reportHeader = new StringBuilder(VersionInfo);

            reportHeader.AppendLine();
            reportHeader.AppendLine();
            // The trial banner takes precedence, so at most one banner is written.
            if (SettingProvider.Instance.InTrial)
            {
                reportHeader.AppendLine("------------------------------------------------------------------");
                reportHeader.AppendLine();
                reportHeader.AppendLine("Created with an OffShoot trial license - for demo purposes only!");
                reportHeader.AppendLine();
                reportHeader.AppendLine("------------------------------------------------------------------");
                reportHeader.AppendLine();
            }
            else if (SettingProvider.Instance.IsOneGBMode)
            {
                reportHeader.AppendLine("-------------------------------------------------");
                reportHeader.AppendLine();
                reportHeader.AppendLine("CREATED WITH 1 GB MODE");
                reportHeader.AppendLine("Get a license: https://vendor.example/store/offshoot");
                reportHeader.AppendLine();
                reportHeader.AppendLine("-------------------------------------------------");
                reportHeader.AppendLine();
            }

            reportHeader.AppendLine($"Source: {_sourceNode.StandardLabel} {MhlFilePath}");
            reportHeader.AppendLine();
            // Start and finish times are converted to local time before printing.
            reportHeader.AppendLine($"Started: {report.Started.ToLocalTime()}");
            reportHeader.AppendLine($"Finished: {report.Finished.ToLocalTime()}");
            // The duration is rounded to one decimal place, so 12.345 seconds prints as 12.3.
            // Math.Round rounds halves to even here.
            reportHeader.AppendLine($"Duration: {Math.Round(report.Duration.TotalSeconds, 1)} seconds");
            reportHeader.AppendLine();

            // The successful count is the size of report.Files, the same list that the
            // "Verification successful" section writes.
            reportHeader.AppendLine($"Verification Successful: {report.Files.Count}");
            reportHeader.AppendLine($"Verification Failed: {report.FailedVerificationFiles.Count}");
            reportHeader.AppendLine($"Missing Files: {report.MissingFiles.Count}");

            if (_mhlType == MHLType.MHLSeed)
            {
                reportHeader.AppendLine($"Renamed/Moved Files: {report.MovedOrRenamedFiles.Count}");
                reportHeader.AppendLine($"Added Files: {report.AddedFiles.Count}");
            }
            reportHeader.AppendLine();

            // The size is shown both in explorer-style formatting and as raw bytes.
            reportHeader.AppendLine($"Total Size: {report.TotalNumberOfBytes.FormatAsExplorerFileSize()} ({report.TotalNumberOfBytes} Bytes)");

            // Hash types come only from successful files. NONE is kept only when no file has
            // another hash type: {MD5, NONE} gives "MD5", all NONE gives "NONE", and an empty list
            // gives an empty string.
            var hashTypes = report.Files
                .Select(p => p.HashType)
                .Distinct()
                .Where(ht => ht != HashTypeEnum.NONE || !report.Files.Any(f => f.HashType != HashTypeEnum.NONE));

            reportHeader.AppendLine($"Hash Type: {string.Join(", ", hashTypes)}");
            reportHeader.AppendLine();

            return reportHeader.ToString();
        }
    }
}
