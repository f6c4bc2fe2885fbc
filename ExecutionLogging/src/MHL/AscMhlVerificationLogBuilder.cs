/*
 * Turns a verification report into an ASC MHL rooted at the source node's common path. WriteReport
 * checks the report and passes it, with that root and any scopes, to CreateAscMhl, returning its
 * result. CreateFileHashList flattens nested file lists, in order, into FileHashInfo records
 * through AddFileHashInfo. AddFileHashInfo derives relative paths by removing the root text and
 * puts the file's hash in the slot for the hash type recorded on that file. _offshootCreatorInfo
 * supplies the application name, version and host name for the creator block.
 */
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.WorkFlow;
using OffShootSettings;
using Resources.Types;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;
using System.Collections.Generic;

namespace ExecutionLogging.MHL
{
    internal partial class AscMhlVerificationLogBuilder : MhlVerificationLogBuilderBase
    {
        /// <summary>
        /// Builds an ASC MHL from a verification report, rooted at the common path of the source
        /// node.
        /// </summary>
        public AscMhlVerificationLogBuilder(string mhlFilePath, SourceNode sourceNode)
            : base(mhlFilePath, sourceNode)
        {
        }

        /// <summary>
        /// The returned string is whatever CreateAscMhl produces; the empty string assigned first
        /// is always replaced before the return.
        /// </summary>
        public override string WriteReport(ProcessMhlVerificationReport report, HashSet<string>? mhlScopes = null)
        {
            if (report == null)
            {
                throw new ArgumentNullException("The provided report is null");
            }

            string newMhlFile = string.Empty;

            // Create ASC MHL
            newMhlFile = CreateAscMhl(report, _sourceNode.CommonPath, mhlScopes);
            return newMhlFile;
        }

        /// <summary>
        /// Each inner sequence is cast to List, so any other enumerable type passed in throws
        /// InvalidCastException.
        /// </summary>
        private List<FileHashInfo> CreateFileHashList(IEnumerable<IEnumerable<ProcessedMhlVerificationFile>> fileLists, string rootFolder)
        {
            var result = new List<FileHashInfo>();

            // Output order follows the outer sequence, then each inner list, so the records keep
            // the report's file order.
            foreach (var fileList in fileLists)
            {
                foreach (var file in (List<ProcessedMhlVerificationFile>)fileList)
                {
                    AddFileHashInfo(result, file, rootFolder);
                }
            }
            
            return result;
        }

        private void AddFileHashInfo(List<FileHashInfo> fileHashInfos, ProcessedMhlVerificationFile processedFile, string rootFolder)
        {

            // When the file was not moved or renamed, the destination name and path fall back to
            // the source ones. Replace removes every occurrence of rootFolder, not only a leading
            // one: root "D:\Card" with "D:\Card\A\b.mov" gives "\A\b.mov", keeping the leading
            // separator. The hash type is cast by numeric value, so both enums must use the same
            // values for each type.
            var fileHashInfo = new FileHashInfo
            {
                Size = processedFile.ExpectedFileSize,
                FileNameSource = processedFile.FileNameSource,
                FileNameDestination = processedFile.MovedOrRenamedFileNameSource ?? processedFile.FileNameSource,
                RelativePathSource = processedFile.FileNameSource.Replace(rootFolder, string.Empty),
                RelativePathDestination = processedFile.MovedOrRenamedFileNameSource?.Replace(rootFolder, string.Empty) ?? processedFile.FileNameSource.Replace(rootFolder, string.Empty),
                CreationDate = processedFile.CreationDate,
                LastModificationDate = processedFile.LastModificationDate,
                HashDate = processedFile.ProcessDate,
                HistorySourceHash = processedFile.ExpectedHash,
                VerificationSourceHash = processedFile.Hash,
                MainHashType = (FenleNex.Win.SharedDependencies.MHL.Interfaces.MHLSupportedHashTypeEnum)processedFile.HashType
            };

            // The hash slot is chosen by the type recorded on each file. The error message,
            // however, reports the workflow's hash type, which can differ from the file's type.
            switch (processedFile.HashType)
            {
                case HashTypeEnum.XXH64:
                    fileHashInfo.xxh64 = processedFile.Hash;
                    break;
                case HashTypeEnum.MD5:
                    fileHashInfo.md5 = processedFile.Hash;
                    break;
                case HashTypeEnum.SHA1:
                    fileHashInfo.sha1 = processedFile.Hash;
                    break;
                case HashTypeEnum.C4:
                    fileHashInfo.c4 = processedFile.Hash;
                    break;
                case HashTypeEnum.XXH3:
                    fileHashInfo.xxh3 = processedFile.Hash;
                    break;
                case HashTypeEnum.XXH128:
                    fileHashInfo.xxh128 = processedFile.Hash;
                    break;
                // With NONE every hash slot stays empty, but the record is still added below.
                case HashTypeEnum.NONE:
                    _logger.Debug("Hash Type is NONE, skipping writing of Hash to file");
                    break;
                default:
                    throw new NotImplementedException($"Hash type {_sourceNode.WorkFlow.HashType} is not supported");
            }

            // Every file that gets past the switch is added; an unsupported type throws first and
            // ends the whole list build.
            fileHashInfos.Add(fileHashInfo);
        }

        /// <summary>
        /// A premium licence selects the pro application name for the MHL creator block.
        /// </summary>
        private CreatorInfo _offshootCreatorInfo => new CreatorInfo
        (
            appName: SettingProvider.Instance.LicenseType == LicenseType.PRO ? SettingProvider.Instance.AppNamePro : SettingProvider.Instance.AppName,
            appVersion: SettingProvider.Instance.ApplicationVersion.ToFriendlyString(includeSubBuildNumber: false),
            host: Environment.MachineName
        );
    }
}
