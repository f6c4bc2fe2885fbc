using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// ProcessFilteredFile has the necessary properties to show it on the frontend, for items filtered out by the file name filter.
    /// </summary>
    public class ProcessFilteredFile : IProcess
    {
        /// <summary>
        /// The index due to sorted list-order
        /// </summary>
        public long Index { get; }

        /// <summary>
        /// Filename without directory
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The relative directory to the root without filename
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// FileInformation of the file; retrieved from the VolumeExplorer
        /// </summary>
        public IFileInformation FileInformation { get; }

        /// <summary>
        /// Adds the necessary properties from a ProcessFile, to show it on the frontend, for items filtered out by the file name filter.
        /// </summary>
        /// <param name="processFile">ProcessFile instance</param>
        public ProcessFilteredFile(ProcessFile processFile)
        {
            // All values are copied from the ProcessFile, so the filtered entry keeps the same
            // index and the same unrenamed relative path.
            Index = processFile.Index;
            FileName = processFile.FileName;
            RelativePath = processFile.RelativePath;
            // The FileInformation reference is shared with the source ProcessFile, not re-read
            // from disk.
            FileInformation = processFile.FileInformation;
        }
    }
}
