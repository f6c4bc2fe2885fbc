using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System;
using System.Threading;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Source folder to process and move
    /// </summary>
    public class ProcessFolder : IProcess
    {
        /// <summary>
        /// the DirectoryInformation of the source folder
        /// </summary>
        public IDirectoryInformation DirectoryInformation { get; private set; }

        /// <summary>
        /// The relative directory to the root without filename
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// The source folder index
        /// </summary>
        public long Index { get; }

        /// <summary>
        /// Amount of times this item has been processed
        /// </summary>
        public int ProcessCount;

        /// <summary>
        /// Initializes a new instance of ProcessFolder
        /// </summary>
        /// <param name="index">Source folder index (for listing)</param>
        /// <param name="root">Source folder</param>
        /// <param name="folder">Source folder path</param>
        /// <param name="getDirectoryInformation">Method to get folder information based on a folder location</param>
        public ProcessFolder(long index, string root, string folder, Func<string, IDirectoryInformation> getDirectoryInformation)
        {
            Index = index;
            // Directory information is read once, when the folder is constructed.
            DirectoryInformation = getDirectoryInformation(folder);

            // The trailing backslash is trimmed from both folder and root before the root is
            // removed. For root C:\src\ and folder C:\src\a\, this gives \a. The folder equal to
            // the root gives an empty string.
            RelativePath = folder.TrimEnd(Path.DirectorySeparatorChar).Replace(root.TrimEnd(Path.DirectorySeparatorChar), string.Empty);
        }

        /// <summary>
        /// Initializes a new instance of ProcessFolder
        /// </summary>
        /// <param name="index">Source folder index (for listing)</param>
        /// <param name="relativePath">Relative path (replaces root)</param>
        /// <param name="directoryInformation">DirectoryInformation</param>
        public ProcessFolder(long index, string relativePath, IDirectoryInformation directoryInformation)
        {
            // This overload is for callers that already hold a relative path and directory
            // information, so no root is removed and no lookup is made.
            Index = index;
            DirectoryInformation = directoryInformation;

            RelativePath = relativePath;
        }

        /// <summary>
        /// Increment the ProcessCount
        /// </summary>
        public void IncrementProcessCount()
        {
            Interlocked.Increment(ref ProcessCount);
        }
    }
}
