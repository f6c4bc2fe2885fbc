using ExecutionLogging.Interfaces;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.XML;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace ExecutionLogging.MHL
{
    internal partial class MhlLogBuilder
    {
        /// <summary>
        /// Writes the legacy (1.1) checksum list of the transferred files into the destination root
        /// and returns its path, or null when it could not be written.
        /// </summary>
        private string CreateLegacyMhl(ProcessReport report, string finaldestinationRootFolder)
        {
            string mhlFile = FilenameFormatting.EnsureValidFileName(finaldestinationRootFolder, BuildFileName($"{SettingProvider.Instance.AppName} MHL - ", ".mhl"));
            _logger.DebugFormat($"Writing MHL {mhlFile}");

            try
            {
                var mediaList = BuildXmlReport(report, finaldestinationRootFolder);
                XmlUtils.Save(mediaList, mhlFile, StreamHelper.GetGeneralFileStream, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in CreateLegacyMhl, Message: {ex.Message}");
                return null;
            }

            return mhlFile;
        }

        /// <summary>
        /// Adds an ASC MHL generation for the transferred and the failed-verification files to the
        /// ascmhl folder of the destination root, and of each scope below it. Returns the path of the
        /// root manifest.
        /// </summary>
        private string CreateAscMhl(ProcessReport report, string finaldestinationRootFolder, HashSet<string> mhlScopes)
        {
            string mhlFile = null;

            try
            {
                var fileHashes = CreateFileHashList(new[] { report.Files, report.FailedVerificationFiles }, report.CommonSourcePath, finaldestinationRootFolder);

                using (var mhlController = new MhlController(new CancellationTokenSource(), File.Exists, StreamHelper.GetGeneralFileStream))
                {
                    if (!mhlController.CreateMHL(finaldestinationRootFolder, _sourceNode.CascadingSourceLabel ?? _sourceNode.DisplayLabel,
                        File.Exists, FileFolderHelper.CreateFolderIfNotExists, (folder, searchPattern) => Directory.GetFiles(folder, searchPattern).Length, StreamHelper.GetGeneralFileStream,
                        _offShootCreatorInfo, fileHashes, mhlScopes ?? new HashSet<string>(), MhlProcess.TRANSFER, null, report.SourceReviewFields, report.ClipReviewValues, out mhlFile))
                    {
                        _logger.Error($"ASC MHL could not be written completely in {finaldestinationRootFolder}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in CreateAscMhl, Message: {ex.Message}");
            }

            return mhlFile;
        }
    }
}
