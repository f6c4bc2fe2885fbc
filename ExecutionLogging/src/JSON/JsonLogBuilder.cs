/*
 * Writes one transfer's process report as an indented JSON file in the day's transfer-log folder,
 * hides it, and optionally copies it to an extra log location. WriteReport stores the report,
 * destination root and clips in fields, then builds an anonymous object tree that JsonConvert
 * serializes. The report's file collections are first copied into per-category working lists.
 * Building the clips section removes each file it matches from those lists before the top-level
 * files section is built from what remains. As a result, a file tied to a clip is listed under
 * that clip's assets and not again under files.
 */
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Nodes;
using log4net;
using OffShootSettings;
using Resources;
using Resources.Types;
using Newtonsoft.Json;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.Utilities.Enums;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace ExecutionLogging.JSON
{
    internal class JsonLogBuilder : LogBuilderBase
    {
        /// <summary>
        /// Per-call state set by WriteReport; every builder method below reads these fields, so
        /// they must be assigned before CreatePrunedReport runs.
        /// </summary>
        private ProcessReport _report;
        private string _finaldestinationRootFolder;
        /// <summary>
        /// Working copies of the report's file collections keyed by category. Clip matching removes
        /// entries from these lists, so their contents change while the report is built.
        /// </summary>
        private Dictionary<FileProcessType, IList<ProcessedFile>> _fileLists;
        private List<HermesParsedClip> _clips;

        /// <summary>
        /// Root under the application data folder for per-clip thumbnails and JSON; clip paths in
        /// the report point below it but nothing is written there here.
        /// </summary>
        private readonly string _clipsFolder = Path.Combine(SettingProvider.OffShootApplicationDataFolder, "Reports", "Clip Data");

        public JsonLogBuilder(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved) : base(sourceNode, destinationNode, filesMoved)
        {

        }

        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null, List<HermesParsedClip> clips = null)
        {
            // Fields are set before the file name is built and before serialization, since the
            // pruned report reads all of them.
            _report = report;
            _fileLists = CreateFileListsDictionary();
            _finaldestinationRootFolder = finaldestinationRootFolder;
            _clips = clips;

            // The report path sits inside the day folder; the name from BuildFileName is passed
            // through EnsureValidFileName so it can be used on disk.
            string reportLocation = FilenameFormatting.EnsureValidFileName(ExecutionLog.TransferLogDayFolder, BuildFileName($"{SettingProvider.Instance.AppName} Log - ", ".json"));

            _logger.DebugFormat($"Writing report {reportLocation}");

            // Any exception is only logged, so the caller still gets the path even when the file
            // was not written or copied.
            try
            {
                FileFolderHelper.CreateFolderIfNotExists(ExecutionLog.TransferLogDayFolder);

                using (StreamWriter w = new StreamWriter(reportLocation))
                {
                    var prunedReport = CreatePrunedReport();

                    w.Write(JsonConvert.SerializeObject(prunedReport, Formatting.Indented));
                }

                // Runs after the using block has disposed the writer, so the file is closed before
                // its attributes change.
                File.SetAttributes(reportLocation, FileAttributes.Hidden);

                // When the ExtraLogLocation setting is blank or missing, the report stays only in
                // the day folder.
                var logLocation = SettingProvider.Instance.GetValue<string>("ExtraLogLocation");

                if (!string.IsNullOrWhiteSpace(logLocation))
                {
                    CopyToFolder(logLocation, reportLocation);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in WriteReport, Message: {ex.Message}");
            }

            return reportLocation;
        }

        private Dictionary<FileProcessType, IList<ProcessedFile>> CreateFileListsDictionary()
        {
            // new List copies each report collection, so later removals during clip matching
            // change these lists and leave the report's own collections as they were.
            return new Dictionary<FileProcessType, IList<ProcessedFile>>
            {
                [FileProcessType.TRANSFERRED] = new List<ProcessedFile>(_report.Files),
                [FileProcessType.FAILED_VERIFICATION] = new List<ProcessedFile>(_report.FailedVerificationFiles),
                [FileProcessType.COULD_NOT_TRANSFER] = new List<ProcessedFile>(_report.CouldNotTransferFiles),
                [FileProcessType.SKIPPED] = new List<ProcessedFile>(_report.SkippedFiles),
                [FileProcessType.FILTERED] = new List<ProcessedFile>(_report.FilteredFiles),
                [FileProcessType.NOT_TRANSFERRED] = new List<ProcessedFile>(_report.NotTransferredFiles)
            };
        }

        private object CreatePrunedReport()
        {
            // Members are evaluated in declaration order, so clips is built before files; clip
            // matching takes files out of the working lists first, and files then lists only what
            // is left. failureReason reads the report's original collections, which clip matching
            // does not touch.
            return new
            {
                schemaVersion = "1.1",
                appVersion = VersionInfo,
                transferGroupId = _report.TransferGroupId.ToString(),
                transferSessionId = _report.SourceId.ToString(),
                startTime = _report.Started.ToLocalTime(),
                endTime = _report.Finished.ToLocalTime(),
                verificationMode = GetVerificationModeString(),
                verifiedChecksums = _report.HashTypes.Select(ht => ht.GetEnumDescription()),
                result = GetReportStatusString(),
                failureReason = GetWarningsOrFailedReason(_report.CouldNotTransferFiles, _report.FailedVerificationFiles),
                source = new
                {
                    label = _sourceNode.CascadingSourceLabel ?? _sourceNode.DisplayLabel,
                    // some source paths are lost on the report as modifications to the source node occur throughout the workflow
                    // preserve these paths on the process report until they can be refactored
                    paths = _report.Sources
                },
                destination = new
                {
                    volumeName = _destinationNode.Storage.VolumeName,
                    path = _destinationNode.Path
                },
                preset = GetPreset(_report.PresetName, _report.SourceReviewFields),
                clips = CreateClipsList(),
                files = CreateFilesList()
            };
        }

        private object CreateFilesList()
        {
            // Categories appear in a fixed order: transferred, failed verification, could not
            // transfer, skipped, filtered, not transferred. Each entry's result field comes from
            // the category whose list it was taken from.
            var filesList = CreateFileList(new[] { _fileLists[FileProcessType.TRANSFERRED] }, FileProcessType.TRANSFERRED)
                .Concat(CreateFileList(new[] { _fileLists[FileProcessType.FAILED_VERIFICATION] }, FileProcessType.FAILED_VERIFICATION))
                .Concat(CreateFileList(new[] { _fileLists[FileProcessType.COULD_NOT_TRANSFER] }, FileProcessType.COULD_NOT_TRANSFER))
                .Concat(CreateFileList(new[] { _fileLists[FileProcessType.SKIPPED] }, FileProcessType.SKIPPED))
                .Concat(CreateFileList(new[] { _fileLists[FileProcessType.FILTERED] }, FileProcessType.FILTERED))
                .Concat(CreateFileList(new[] { _fileLists[FileProcessType.NOT_TRANSFERRED] }, FileProcessType.NOT_TRANSFERRED))
                .ToList();

            return filesList;
        }

        private object CreateClipsList()
        {
            // A null clip list yields an empty JSON array rather than null.
            if (_clips == null)
            {
                return Array.Empty<object>();
            }

            return _clips.Select(clip =>
            {
                string id = GenerateClipId(clip);
                var assetObjects = clip.ClipAssets.Select(CreateFileObjectsForClipAssets).ToList();
                // Each asset resolves to a file object or null. A clip whose assets match no file
                // still keeps one null entry per asset, so Count > 0 still gives it a thumbnail
                // location.
                string clipFolder = GetClipPath(id);

                return new
                {
                    id,
                    name = clip.ClipName,
                    assets = assetObjects,
                    thumbnailLocation = assetObjects.Count > 0 ? Path.Combine(clipFolder, $"{id}_0.jpg") : string.Empty,
                    jsonLocation = Path.Combine(clipFolder, $"{id}.json")
                };
            }).ToList();
        }

        private string GetClipPath(string id)
        {
            // Shards by the first two characters of the lowercased group id. Example: id "3f9c…"
            // gives Clip Data\3\f\3f9c…\<clip id>.
            string sessionId = _report.TransferGroupId.ToString().ToLowerInvariant();

            return Path.Combine(_clipsFolder, sessionId.Substring(0, 1), sessionId.Substring(1, 1), sessionId, id);
        }

        private string GenerateClipId(HermesParsedClip clip) // Used to generate the report/thumbnail folder name & JSON key
        {
            // A clip with no assets, or with an asset of no path, falls back to an empty relative
            // path, and its id then depends only on SourceId.
            string firstAssetPath = clip.ClipAssets.FirstOrDefault()?.Path ?? string.Empty;

            string relativePath;

            try
            {
                // Strips the source node's common path to get the asset's path relative to it.
                // Example: CommonPath "D:\Card\" is trimmed to "D:\Card", length 7, so
                // "D:\Card\A001.mov" becomes "\A001.mov". An asset path shorter than that prefix
                // makes Substring throw ArgumentOutOfRangeException, which the catch handles.
                relativePath = string.IsNullOrEmpty(firstAssetPath) || string.IsNullOrEmpty(_sourceNode.CommonPath) ? string.Empty : firstAssetPath.Substring(_sourceNode.CommonPath.TrimEnd(Path.DirectorySeparatorChar).Length);
            }
            catch (ArgumentException)
            {
                relativePath = string.Empty;
            }

            var idSource = _report.SourceId.ToString() + relativePath;
            // MD5 gives exactly 16 bytes, the size a Guid needs, so the same SourceId and relative
            // path always produce the same id string across runs.
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(idSource))).ToString().ToLowerInvariant();
        }

        private object CreateFileObjectsForClipAssets(ClipAsset asset)
        {
            // Tries categories in order and keeps the first match, so an asset path present in
            // several lists is claimed from the earliest one, and only that entry is removed. If
            // no list matches, the result is null.
            return CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.TRANSFERRED], FileProcessType.TRANSFERRED)
                   ?? CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.FAILED_VERIFICATION], FileProcessType.FAILED_VERIFICATION)
                   ?? CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.COULD_NOT_TRANSFER], FileProcessType.COULD_NOT_TRANSFER)
                   ?? CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.SKIPPED], FileProcessType.SKIPPED)
                   ?? CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.FILTERED], FileProcessType.FILTERED)
                   ?? CreateFileObjectForClipAsset(asset, _fileLists[FileProcessType.NOT_TRANSFERRED], FileProcessType.NOT_TRANSFERRED);
        }

        private object? CreateFileObjectForClipAsset(ClipAsset asset, IList<ProcessedFile> fileList, FileProcessType fileProcessType)
        {
            // The comparison ignores case, and only the first matching entry is taken; further
            // entries with the same path stay in the list for the files section.
            var file = fileList.FirstOrDefault(file => asset.Path.Equals(file.FileNameSource, StringComparison.OrdinalIgnoreCase));
            
            if (file == null)
            {
                return null;
            }

            // Removing the match keeps it out of the top-level files list and stops a second clip
            // asset from claiming the same entry.
            fileList.Remove(file);
            return CreateFileObject(file, fileProcessType);
        }

        private object? GetPreset(string presetName, Dictionary<string, string>? sourceReviewFields)
        {
            return new
            {
                name = presetName,
                metadataFields = sourceReviewFields?.Select(kvp => new { name = kvp.Key, value = kvp.Value }).ToList()
            };
        }

        private string GetReportStatusString()
        {
            // WARNINGS maps to a fixed "warnings" string; any other status uses its enum
            // description in lower case.
            return _report.Status == ReportStatus.WARNINGS ? "warnings" : _report.Status.GetEnumDescription().ToLower();
        }

        private string GetVerificationModeString()
        {
            // Without checkpoint verification the mode is always "transfer", whatever
            // CheckpointMode holds.
            if (!_report.CheckpointEnabled)
            {
                return "transfer";
            }
            
            return _report.CheckpointMode switch
            {
                CheckpointMode.BACKUP => "source",
                CheckpointMode.ARCHIVE => "source_destination",
                _ => "unknown"
            };
        }

        private List<object> CreateFileList(IEnumerable<ProcessedFile>[] fileLists, FileProcessType fileProcessType)
        {
            // Flattens every list in the array into one sequence, giving each entry the same
            // category.
            return fileLists.SelectMany(files => files).Select(file => CreateFileObject(file, fileProcessType)).ToList();
        }

        private object? CreateFileObject(ProcessedFile? file, FileProcessType fileProcessType)
        {
            if (file == null)
            {
                return null;
            }

            string sourceFormattedFullName;
            string sourceFormattedFilePath = null;
            string destinationFormattedFullName;
            string destinationFormattedFilePath;

            try
            {
                // Keeps the text from the first path separator on, which drops the drive or volume
                // prefix. When there is no separator, IndexOf gives -1 and the range throws, which
                // the catch turns into an empty path.
                sourceFormattedFullName = string.IsNullOrEmpty(file.FileNameSource) ? string.Empty : file.FileNameSource[file.FileNameSource.IndexOf(Path.DirectorySeparatorChar)..];
            }
            catch (ArgumentException)
            {
                sourceFormattedFullName = string.Empty;
            }

            try
            {
                // Path.GetFileName keeps the text after the last directory separator.
                destinationFormattedFullName = string.IsNullOrEmpty(file.FileNameSource) ? string.Empty : Path.GetFileName(file.FileNameSource);
            }
            catch (ArgumentException)
            {
                // If LastIndexOf finds no separator it returns -1, and adding 1 makes this take
                // the whole string.
                destinationFormattedFullName = file.FileNameSource.Substring(file.FileNameSource.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }

            try
            {
                destinationFormattedFilePath = string.IsNullOrEmpty(file.FullPathName) ? string.Empty : file.FullPathName[file.FullPathName.IndexOf(Path.DirectorySeparatorChar)..];
            }
            catch (ArgumentException)
            {
                destinationFormattedFilePath = string.Empty;
            }

            try
            {
                sourceFormattedFilePath = string.IsNullOrEmpty(file.FullPathName) ? string.Empty : Path.GetFileName(file.FullPathName);
            }
            catch (ArgumentException)
            {
                destinationFormattedFullName = file.FullPathName.Substring(file.FullPathName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }

            // The source entry is built from FileNameSource and the destination entry from
            // FullPathName, each pairing a bare file name with the separator-onward path.
            var source = new { name = destinationFormattedFullName, path = sourceFormattedFullName };
            var destination = new { name = sourceFormattedFilePath, path = destinationFormattedFilePath};
            var fileSize = file.FileSize;
            var hidden = file.Hidden;

            object checksums = GetLegacyChecksums(file);
            var result = GetFileStatus(file, fileProcessType, out string reason);
            var failureReason = reason;
            // The "O" format writes a round-trip ISO 8601 timestamp with the local offset.
            // Creation and LastModification are reported as copy and verification times.
            var copiedAt = file.Creation.ToLocalTime().ToString("O");
            var verifiedAt = file.LastModification.ToLocalTime().ToString("O");

            return new
            {
                source,
                destination,
                fileSize,
                hidden,
                checksums,
                result,
                failureReason,
                copiedAt,
                verifiedAt,
            };
        }
        
        private object GetLegacyChecksums(ProcessedFile file)
        {
            // The XXH64BE key is always present; an empty or null copy-read hash becomes a null
            // value rather than dropping the key.
            IDictionary<string, string> checksums = new Dictionary<string, string>
            {
                {"XXH64BE", string.IsNullOrEmpty(file.HashValues.CopyReadHash) ? null : file.HashValues.CopyReadHash},
            };

            if (file.HashValues.LegacyChecksums == null || file.HashValues.LegacyChecksums.Length == 0)
            {
                return checksums;
            }
            
            // Pairs the workflow's legacy checksum types with the file's legacy hashes by
            // position. Zip stops at the shorter sequence, so surplus types or hashes are dropped.
            // Two types with the same description would make ToDictionary throw.
            IDictionary<string, string> legacyChecksums = _sourceNode.WorkFlow.LegacyChecksums.Zip(file.HashValues.LegacyChecksums, (type, hash) => new KeyValuePair<string, string>(type.GetEnumDescription(), hash)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // Merging also goes through ToDictionary, so a legacy checksum described as "XXH64BE"
            // would collide with the first key and throw.
            checksums = checksums.Concat(legacyChecksums).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            return checksums;
        }

        private string GetFileStatus(ProcessedFile file, FileProcessType fileProcessType, out string reason)
        {
            // A failure reason is reported only for could-not-transfer and failed-verification
            // files; every other category gets null, as does a file with no FailureReason.
            reason = fileProcessType == FileProcessType.COULD_NOT_TRANSFER || fileProcessType == FileProcessType.FAILED_VERIFICATION ? file.FailureReason?.GetEnumDescription() : null;

            return fileProcessType switch
            {
                FileProcessType.COULD_NOT_TRANSFER => "failed",
                FileProcessType.SKIPPED => "skipped",
                FileProcessType.FILTERED => "filtered",
                FileProcessType.TRANSFERRED => "verified",
                FileProcessType.FAILED_VERIFICATION => "failed_verification",
                FileProcessType.MOVED => "moved",
                FileProcessType.NOT_TRANSFERRED => "not_transferred",
                _ => "unknown"
            };
        }

        /// <summary>
        /// Takes the last file with a FailureReason from each list, then returns the ErrorMessage
        /// of the candidate with the latest ProcessDate. Example: could-not-transfer gives a file
        /// dated 10:05 and failed-verification one dated 10:07, so the 10:07 message is used.
        /// </summary>
        private string GetWarningsOrFailedReason(params IList<ProcessedFile>[] processedFiles)
        {
            var warnings = new List<ProcessedFile>();

            foreach (IList<ProcessedFile> fileList in processedFiles)
            {
                // Empty lists are skipped; when no list yields a candidate, the method returns
                // null, which serializes as a null failureReason.
                if (fileList.Count > 0)
                {
                    try
                    {
                        ProcessedFile lastWarning = fileList.LastOrDefault(file => file.FailureReason != null);

                        if (lastWarning != null)
                        {
                            warnings.Add(lastWarning);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (warnings.Count > 0)
            {
                // OrderBy is stable, so when two candidates share a ProcessDate, Last picks the
                // one from the later list argument.
                return warnings.OrderBy(file => file.ProcessDate).Last().ErrorMessage.Trim();
            }

            return null;
        }
    }
}
