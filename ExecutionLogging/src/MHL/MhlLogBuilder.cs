/*
 * Writes the MHL for a copy job into its final destination, in either the legacy or the ASC
 * format, fixed in the constructor from the workflow's MHL type. WriteReport picks the format. The
 * ASC path goes through CreateFileHashList and AddFileHashInfo to FileHashInfo records carrying
 * verification hashes. The legacy path uses BuildXmlReport and AddProcessedFileToMediaList to
 * build a MediaHashList whose entries carry the copy-read hash and paths made relative with
 * forward slashes. Both paths read the hash type and the legacy checksum type list from
 * _sourceNode's workflow, and both drop files skipped because the destination was older or newer.
 */
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.HermesController.DirectoryParser;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Legacy;
using CreatorInfo = FenleNex.Win.SharedDependencies.MHL.CreatorInfo;
using FenleNex.Win.SharedDependencies.Utilities;
using FenleNex.Win.SharedDependencies.Utilities.Collection;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ExecutionLogging.MHL
{    
    internal partial class MhlLogBuilder : LogBuilderBase
    {
        /// <summary>
        /// Set in the constructor and read by WriteReport to choose between CreateLegacyMhl and
        /// CreateAscMhl.
        /// </summary>
        private bool _createLegacyMHL;
        /// <summary>
        /// Checked on XXH64 values in the legacy path; a value that starts with it keeps only its
        /// big-endian form.
        /// </summary>
        private const string _trialPrefix = "TRIAL-";

        public MhlLogBuilder(SourceNode sourceNode, DestinationNode destinationNode, bool filesMoved) 
            : base(sourceNode, destinationNode, filesMoved)
        {
            // The MHL format is fixed per workflow when the builder is constructed.
            _createLegacyMHL = sourceNode.WorkFlow.MHLType == MHLType.LEGACY_MHL;
        }

        /// <summary>
        /// Writes an MHL only into the destination and only when at least one file copied without a
        /// failure. Only the legacy path returns a file path. ASC output returns null, as does
        /// every skipped case.
        /// </summary>
        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, 
            System.Collections.Generic.HashSet<string>? mhlScopes = null, System.Collections.Generic.List<HermesParsedClip>? clips = null)
        {
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }

            string mhlFile = null;

            // When this is false, or when every file has a failure reason, nothing is written and
            // null is returned.
            if (writeToDestinationFolder)
            {
                ////Create Mhl in the final destination folder
                if (report.Files.Any(file => file.FailureReason == null))
                {
                    // Create legacy MHL
                    if (_createLegacyMHL)
                    {
                        // Only this branch assigns mhlFile, so its path is the only non-null
                        // result.
                        mhlFile = CreateLegacyMhl(report, finaldestinationRootFolder);
                    }
                    else
                    {
                        // Create ASC MHL
                        CreateAscMhl(report, finaldestinationRootFolder, mhlScopes);
                    }
                }
            }

            return mhlFile;
        }

        /// <summary>
        /// Each inner sequence must be a List of ProcessedFile, or the cast throws.
        /// </summary>
        private List<FileHashInfo> CreateFileHashList(IEnumerable<IEnumerable<ProcessedFile>> fileLists, string commonSourcePath, string finaldestinationRootFolder)
        {
            var result = new List<FileHashInfo>();

            foreach (var fileList in fileLists)
            {
                foreach (var file in (List<ProcessedFile>)fileList)
                {
                    // AddFileHashInfo can skip a file, so the result may hold fewer records than
                    // the input lists have files.
                    AddFileHashInfo(result, file, commonSourcePath, finaldestinationRootFolder);
                }
            }
            
            return result;
        }

        private void AddFileHashInfo(List<FileHashInfo> fileHashInfos, ProcessedFile processedFile, string commonSourcePath, string finaldestinationRootFolder)
        {
            // Files skipped because the destination was older or newer have no hash from this run,
            // so they are left out of the ASC list.
            if (processedFile.FailureReason.HasValue && processedFile.FailureReason.Value.In(
                CopyFileFailureReason.SKIPPED_DESTINATION_OLDER,
                CopyFileFailureReason.SKIPPED_DESTINATION_NEWER))
            {
                return;
            }

            // Unlike the verification builder, the destination name is always the file's full
            // destination path. Both relative paths come from Replace, which removes every
            // occurrence of the root. For example, destination root "E:\Day1" with
            // "E:\Day1\A\c.mov" gives "\A\c.mov".
            var fileHashInfo = new FileHashInfo
            {
                Size = processedFile.FileSize,
                FileNameSource = processedFile.FileNameSource,
                RelativePathSource = processedFile.FileNameSource.Replace(commonSourcePath, string.Empty),
                FileNameDestination = processedFile.FullPathName,
                RelativePathDestination = processedFile.FullPathName.Replace(finaldestinationRootFolder, string.Empty),
                CreationDate = processedFile.Creation,
                LastModificationDate = processedFile.LastModification,
                HashDate = processedFile.ProcessDate,
                HistorySourceHash = processedFile.HashValues.CheckpointHash,
                CopySourceHash = processedFile.HashValues.CopyReadHash,
                VerificationSourceHash = processedFile.HashValues.VerificationSourceHash,
                MainHashType = (FenleNex.Win.SharedDependencies.MHL.Interfaces.MHLSupportedHashTypeEnum)processedFile.HashValues.HashType
            };

            // Prefers the destination verification hash, then the source verification hash. When
            // neither exists, a sixteen-zero placeholder is written instead of null.
            string destinationHash = processedFile.HashValues.VerificationDestinationHash ?? processedFile.HashValues.VerificationSourceHash ?? "0000000000000000";

            // The slot is chosen by the workflow's hash type, while MainHashType above comes from
            // the file's own HashValues.HashType, so the two can name different types.
            switch (_sourceNode.WorkFlow.HashType)
            {
                case HashTypeEnum.XXH64:
                    fileHashInfo.xxh64 = destinationHash;
                    break;
                case HashTypeEnum.MD5:
                    fileHashInfo.md5 = destinationHash;
                    break;
                case HashTypeEnum.SHA1:
                    fileHashInfo.sha1 = destinationHash;
                    break;
                case HashTypeEnum.C4:
                    fileHashInfo.c4 = destinationHash;
                    break;
                case HashTypeEnum.XXH3:
                    fileHashInfo.xxh3 = destinationHash;
                    break;
                case HashTypeEnum.XXH128:
                    fileHashInfo.xxh128 = destinationHash;
                    break;
                case HashTypeEnum.NONE:
                    _logger.Debug("Hash Type is NONE, skipping writing of Hash to file");
                    break;
                default:
                    throw new NotImplementedException($"Hash type {_sourceNode.WorkFlow.HashType} is not supported");
            }

            // Legacy checksums are added only when destination verification produced a hash. Index
            // i in the file's checksums must line up with index i in the workflow's list of legacy
            // checksum types. A legacy checksum whose type matches the main hash type overwrites
            // the main value.
            if (processedFile.HashValues.VerificationDestinationHash != null && processedFile.HashValues.LegacyChecksums?.Length > 0)
            {
                // The loop runs over the file's checksums but indexes the workflow list with the
                // same i, so the workflow list must be at least as long. For example, workflow
                // types [MD5, SHA1] with file checksums ["a", "b"] set md5 = "a" and sha1 = "b".
                for (int i = 0; i < processedFile.HashValues.LegacyChecksums.Length; i++)
                {
                    switch (_sourceNode.WorkFlow.LegacyChecksums[i])
                    {
                        case HashTypeEnum.XXH64:
                            fileHashInfo.xxh64 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.MD5:
                            fileHashInfo.md5 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.SHA1:
                            fileHashInfo.sha1 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.C4:
                            fileHashInfo.c4 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.XXH3:
                            fileHashInfo.xxh3 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.XXH128:
                            fileHashInfo.xxh128 = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.NONE:
                            _logger.Debug("Hash Type is NONE, skipping writing of Hash to file");
                            break;
                        default:
                            throw new NotImplementedException($"Hash type {_sourceNode.WorkFlow.LegacyChecksums[i]} is not supported");
                    }
                }
            }

            // Each file that is not skipped and hits no unsupported type is added, in input order.
            fileHashInfos.Add(fileHashInfo);
        }

        /// <summary>
        /// The name joins the licence-based application name with a trial suffix. For example, a
        /// pro licence in trial gives AppNamePro followed by " trial - for demo purposes only!";
        /// otherwise the suffix is empty.
        /// </summary>
        private CreatorInfo _offShootCreatorInfo => new CreatorInfo
        (
            appName: $"{(SettingProvider.Instance.IsProLicence ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName)}{(SettingProvider.Instance.InTrial ? " trial - for demo purposes only!" : "")}",
            appVersion: SettingProvider.Instance.ApplicationVersion.ToFriendlyString(includeSubBuildNumber: false),
            host: Environment.MachineName
        );

        /// <summary>
        /// Fills the legacy MediaHashList. The hedge root is the destination root, and source info
        /// is written only when review fields exist. The creator block comes from the environment,
        /// the trial state and the report's start and finish times, and then each report file is
        /// added in order.
        /// </summary>
        private MediaHashList BuildXmlReport(ProcessReport report, string finaldestinationRootFolder)
        {
            var mediaList = new MediaHashList();
            mediaList.HedgeDetails.RootPath = finaldestinationRootFolder;
            mediaList.HedgeDetails.Information = string.Empty;

            if (report.SourceReviewFields != null)
            {
                mediaList.SourceInfo.PresetName = report.PresetName;
                // PresetName is set only in this branch, so a report without source review fields
                // leaves it unset. Each key/value pair becomes one SourceInfoField in dictionary
                // enumeration order.
                report.SourceReviewFields.ToList().ForEach(srf => mediaList.SourceInfo.Fields.Add(new SourceInfoField(srf.Key, srf.Value)));
            }
            mediaList.Creator.Name = Environment.UserName;
            // UserName receives the domain name, while Name receives the login.
            mediaList.Creator.UserName = Environment.UserDomainName;
            mediaList.Creator.HostName = Environment.MachineName;

            if (SettingProvider.Instance.InTrial)
            {
                // In trial, the notice is appended to the version name that is written into the
                // creator block.
                mediaList.Creator.ApplicationFullVersionName = VersionInfo + " - Created with an OffShoot trial license - for demo purposes only!";
            }
            else
            {
                mediaList.Creator.ApplicationFullVersionName = VersionInfo;
            }

            mediaList.Creator.Started = report.Started;
            mediaList.Creator.Finished = report.Finished;

            foreach (var file in report.Files)
            {
                // Clip review values are looked up by the file's source name; when there is no
                // entry, TryGetValue leaves this null and the file gets no clip fields.
                Dictionary<string, string> clipReviewValues = null;
                if (report.ClipReviewValues != null)
                {
                    report.ClipReviewValues.TryGetValue(file.FileNameSource, out clipReviewValues);
                }

                AddProcessedFileToMediaList(finaldestinationRootFolder, mediaList, file, clipReviewValues);
            }

            return mediaList;
        }

        private void AddProcessedFileToMediaList(string finaldestinationRootFolder, MediaHashList mediaList, ProcessedFile processedFile, System.Collections.Generic.Dictionary<string, string> clipReviewValues)
        {
            // The destination root is stripped by length, so FullPathName must start with
            // finaldestinationRootFolder. For example, root "D:\Day1" with "D:\Day1\A\c.mov" gives
            // "A/c.mov".
            var file = processedFile.FullPathName.Remove(0, finaldestinationRootFolder.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');

            // Files the copy skipped or found already present are left out of the legacy list.
            // Other failures are still listed.
            if (processedFile.FailureReason == CopyFileFailureReason.SKIPPED_DESTINATION_OLDER ||
                processedFile.FailureReason == CopyFileFailureReason.DESTINATIONFILE_EXISTS ||
                processedFile.FailureReason == CopyFileFailureReason.DESTINATIONFILE_EQUALS ||
                processedFile.FailureReason == CopyFileFailureReason.SKIPPED_DESTINATION_NEWER)
            {
                return;
            }

            // Only path, size, modification date and hash date are set here; the hash fields are
            // filled by the switches below.
            var hash = new FenleNex.Win.SharedDependencies.MHL.Legacy.Hash
            {
                FileIncludingDirectoryPath = file,
                Size = processedFile.FileSize,
                LastModificationDate = processedFile.LastModification,
                HashDate = processedFile.ProcessDate,
            };

            if (clipReviewValues != null)
            {
                foreach (KeyValuePair<string, string> kvp in clipReviewValues)
                {
                    hash.ClipInfo.Fields.Add(new ClipInfoField(kvp.Key, kvp.Value));
                }
            }

            // The legacy path writes CopyReadHash as the main hash, whereas the ASC path uses the
            // destination or source verification hash.
            switch (_sourceNode.WorkFlow.HashType)
            {
                case HashTypeEnum.XXH64:
                    hash.Xx64HashBE = processedFile.HashValues.CopyReadHash;
                    // Values carrying the trial prefix are not hex, so endian conversion is
                    // skipped and only the big-endian field is set.
                    if (!hash.Xx64HashBE.StartsWith(_trialPrefix))
                    {
                        // Xx64Hash receives the byte-order-converted form of the big-endian
                        // string, so both XXH64 fields describe the same value.
                        hash.Xx64Hash = HashFormatting.ConvertEndianess(hash.Xx64HashBE);
                    }
                    break;
                case HashTypeEnum.MD5:
                    hash.Md5Hash = processedFile.HashValues.CopyReadHash;
                    break;
                case HashTypeEnum.SHA1:
                    hash.Sha1Hash = processedFile.HashValues.CopyReadHash;
                    break;
                case HashTypeEnum.NONE:
                    _logger.Debug("Hash Type is NONE, skipping writing of Hash to file");
                    break;
                case HashTypeEnum.C4:
                    hash.C4Hash = processedFile.HashValues.CopyReadHash;
                    break;
                // The legacy format has no fields for XXH3 or XXH128, so those hashes are dropped
                // silently instead of throwing.
                case HashTypeEnum.XXH3:
                case HashTypeEnum.XXH128:
                    break;
                default:
                    throw new NotImplementedException($"Hash type {_sourceNode.WorkFlow.HashType} is not supported");
            }

            // Unlike the ASC path, legacy checksums are written without requiring a destination
            // hash. They can overwrite the main hash of the same type. Here XXH3 and XXH128 reach
            // the default case and throw.
            if (processedFile.HashValues.LegacyChecksums?.Length > 0)
            {
                // Pairs index i of the file's checksums with index i of the workflow's legacy
                // checksum types, as in the ASC path.
                for (int i = 0; i < processedFile.HashValues.LegacyChecksums.Length; i++)
                {
                    var hashType = _sourceNode.WorkFlow.LegacyChecksums[i];
                    switch (hashType)
                    {
                        case HashTypeEnum.XXH64:
                            hash.Xx64HashBE = processedFile.HashValues.LegacyChecksums[i];
                            if (!hash.Xx64HashBE.StartsWith(_trialPrefix))
                            {
                                hash.Xx64Hash = HashFormatting.ConvertEndianess(hash.Xx64HashBE);
                            }
                            break;
                        case HashTypeEnum.MD5:
                            hash.Md5Hash = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.SHA1:
                            hash.Sha1Hash = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        case HashTypeEnum.NONE:
                            _logger.Debug("Hash Type is NONE, skipping writing of Hash to file");
                            break;
                        case HashTypeEnum.C4:
                            hash.C4Hash = processedFile.HashValues.LegacyChecksums[i];
                            break;
                        default:
                            throw new NotImplementedException($"Hash type {_sourceNode.WorkFlow.LegacyChecksums[i]} is not supported");
                    }
                }
            }

            // Each file that is not filtered out is appended, so the list order follows
            // report.Files.
            mediaList.Hashes.Add(hash);
        }
    }
}
