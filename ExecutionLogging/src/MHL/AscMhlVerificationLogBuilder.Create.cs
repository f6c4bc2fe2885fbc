using ExecutionLogging.Interfaces;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ExecutionLogging.MHL
{
    internal partial class AscMhlVerificationLogBuilder
    {
        /// <summary>
        /// Adds an in-place ASC MHL generation to the ascmhl folder of the verified folder: verified
        /// and failed files with the hash found now against the expected one, moved or renamed
        /// files under their new path, and added files. Returns the path of the new manifest.
        /// </summary>
        private string CreateAscMhl(ProcessMhlVerificationReport report, string rootFolder, HashSet<string> mhlScopes)
        {
            string mhlFile = null;

            try
            {
                var fileHashes = CreateFileHashList(new[] { report.Files, report.FailedVerificationFiles, report.MovedOrRenamedFiles, report.AddedFiles }, rootFolder);

                using (var mhlController = new MhlController(new CancellationTokenSource(), File.Exists, StreamHelper.GetGeneralFileStream))
                {
                    if (!mhlController.CreateMHL(rootFolder, _sourceNode.DisplayLabel,
                        File.Exists, FileFolderHelper.CreateFolderIfNotExists, (folder, searchPattern) => Directory.GetFiles(folder, searchPattern).Length, StreamHelper.GetGeneralFileStream,
                        _offshootCreatorInfo, fileHashes, mhlScopes ?? new HashSet<string>(), MhlProcess.IN_PLACE, null, null, null, out mhlFile))
                    {
                        _logger.Error($"ASC MHL could not be written completely in {rootFolder}");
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
