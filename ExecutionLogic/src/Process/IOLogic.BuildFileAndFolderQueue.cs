/*
 * Builds the ordered, numbered list of work items for a source by walking its paths depth-first. A
 * folder's entry is inserted at the list position it had before its content was listed, so it
 * comes before its files and subfolders. Files that fail the workflow filter, folders that fail
 * it, and items that cannot be read stay in the list as filtered or invalid entries. Sizes of
 * passing files go into the totals, and each passing file is offered to the MHL controller when
 * one is given. Once the walk is done, the content date is determined from the finished list.
 */
namespace ExecutionLogic.Process
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using IBusinessLogic.Entities.Filter;
    using IBusinessLogic.Entities.Nodes;
    using IBusinessLogic.Entities.Process;
    using IBusinessLogic.Entities.WorkFlow;
    using Resources.Types;
    using FenleNex.Win.SharedDependencies.MHL;
    using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

    public static partial class IOLogic
    {
        /// <summary>
        /// Indexes the source: its common path, then every folder (before its content) and file
        /// under the source's paths, relative to that common path, in the order they are to be
        /// processed, numbered from 1. Filtered and unreadable items are listed as such. MHL files met on the way are handed
        /// to the MHL controller. With verifyOnly the files are taken as they are: no filter, no
        /// renaming and no flattening (a folder verified against its MHLs).
        /// </summary>
        public static ProcessListWithSize BuildFileAndFolderQueue(SourceNode sourceNode, CancellationToken cancellationToken, MhlController mhlController, bool verifyOnly)
        {
            var processListWithSize = new ProcessListWithSize();
            var storage = sourceNode.Storage;
            // With verifyOnly there is no workflow, so every option derived below is off: no
            // flattening, no ignoring empty folders, no sorting, no renaming and no filter.
            var workFlow = verifyOnly ? null : sourceNode.WorkFlow;
            var root = sourceNode.CommonPath;

            var flattenFolders = workFlow?.IgnoreFoldersType == IgnoreFoldersType.FLATTEN;
            var ignoreEmptyFolders = workFlow?.IgnoreFoldersType == IgnoreFoldersType.IGNORE_EMPTY;
            var sortIntoFolders = workFlow?.SortIntoFoldersIsUsed ?? false;
            var renamePattern = workFlow != null && workFlow.RenamingIsUsed
                ? workFlow.GetRenamePattern(sourceNode.CalculatedLabel, sourceNode.StandardLabel, sourceNode.CreationTime)
                : null;
            var sortIntoFoldersFormat = sortIntoFolders
                ? workFlow.GetSortIntoFoldersFormat(sourceNode.CalculatedLabel, sourceNode.StandardLabel, sourceNode.CreationTime)
                : null;

            // index numbers every entry, including filtered and invalid ones; fileCounter counts
            // only files that pass the filter and is handed to each new ProcessFile.
            long index = 1;
            long fileCounter = 1;

            void AddFile(string file)
            {
                // The number is taken before filtering, so a filtered file still uses one up.
                var processFile = new ProcessFile(index++, root, file, renamePattern, sortIntoFoldersFormat, fileCounter, flattenFolders, sortIntoFolders, storage.GetFileInformation);
                if (workFlow?.FilterRules == null || workFlow.FilterRules.Pass(processFile.FileInformation))
                {
                    processListWithSize.ProcessList.Add(processFile);
                    processListWithSize.TotalSizeToProcess += processFile.FileInformation.Size;
                    processListWithSize.TotalSizeIndexed += processFile.FileInformation.Size;
                    fileCounter++;

                    if (mhlController != null)
                    {
                        // Only files that pass the filter are offered to the MHL controller.
                        mhlController.ProcessSingleManifest(file);
                        mhlController.ProcessMhlHistory(file);
                    }
                }
                else
                {
                    processListWithSize.ProcessList.Add(new ProcessFilteredFile(processFile));
                }
            }

            // Returns whether the folder holds a file that is processed.
            bool AddFolder(string folder)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Recorded before the content is added, so the folder's entry can later be
                // inserted ahead of that content.
                var folderEntryPosition = processListWithSize.ProcessList.Count;
                // The root folder and, when flattening, every folder get no entry here. Otherwise
                // the folder's number is taken now, before its content is numbered, even if the
                // folder is left out later.
                var processFolder = folder == root || flattenFolders ? null : new ProcessFolder(index++, root, folder, storage.GetDirectoryInformation);

                if (!storage.GetItemsFromDirectory(folder, out var files, out var directories, out var invalidFiles, out var invalidDirectories, out var errorMessage, true))
                {
                    // An unreadable folder is listed as invalid and counts as holding no files, so
                    // with ignore-empty set its parent may be left out.
                    processListWithSize.ProcessList.Add(new ProcessInvalidFolder(index++, folder, errorMessage));
                    return false;
                }

                foreach (var invalidFile in invalidFiles ?? new string[0])
                {
                    processListWithSize.ProcessList.Add(new ProcessInvalidFile(index++, invalidFile, $"Unable to read {invalidFile}"));
                }
                foreach (var invalidDirectory in invalidDirectories ?? new string[0])
                {
                    processListWithSize.ProcessList.Add(new ProcessInvalidFolder(index++, invalidDirectory, $"Unable to read {invalidDirectory}"));
                }

                // Counts the ProcessFile entries before this folder's files are added. Example: 5
                // before and 7 after means this folder holds two passing files directly.
                var fileCount = processListWithSize.ProcessList.OfType<ProcessFile>().Count();
                foreach (var file in files)
                {
                    AddFile(file);
                }

                var containsFiles = processListWithSize.ProcessList.OfType<ProcessFile>().Count() > fileCount;
                foreach (var directory in directories)
                {
                    // The compound assignment still calls AddFolder for every subfolder. A
                    // subfolder that holds files makes its parent count as holding files, so
                    // ignore-empty keeps each folder on the way down to a file.
                    containsFiles |= AddFolder(directory);
                }

                if (processFolder != null)
                {
                    // A folder that fails the filter still gets an entry, marked as filtered,
                    // whatever its content; its files and subfolders stay in the list as added
                    // above.
                    if (workFlow?.FilterRules != null && !workFlow.FilterRules.Pass(processFolder.DirectoryInformation))
                    {
                        processListWithSize.ProcessList.Insert(folderEntryPosition, new ProcessFilteredFolder(processFolder));
                    }
                    else if (containsFiles || !ignoreEmptyFolders)
                    {
                        // The folder goes before its content, so it exists before its files are
                        // written.
                        processListWithSize.ProcessList.Insert(folderEntryPosition, processFolder);
                    }
                }

                return containsFiles;
            }

            // The first folder is the source's common path itself: its target is the destination
            // root folder.
            processListWithSize.ProcessList.Add(new ProcessFolder(index++, root, root, storage.GetDirectoryInformation));

            foreach (var path in sourceNode.Paths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (storage.IsFile(path))
                {
                    AddFile(path);
                }
                else if (storage.IsFolder(path))
                {
                    AddFolder(path);
                }
                else
                {
                    // A path that is neither a file nor a folder on the storage is listed as
                    // invalid.
                    processListWithSize.ProcessList.Add(new ProcessInvalidFile(index++, path, $"{path} does not exist"));
                }
            }

            DetermineContentDate(processListWithSize, workFlow?.ContentDateIsUsed ?? false);

            return processListWithSize;
        }
    }
}
