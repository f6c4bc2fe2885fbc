using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// ProcessFilteredFolder has the necessary properties to show it on the frontend, for items filtered out by the file name filter.
    /// </summary>
    public class ProcessFilteredFolder : IProcess
    {
        /// <summary>
        /// The source folder index
        /// </summary>
        public long Index { get; }

        /// <summary>
        /// The relative directory to the root without filename
        /// </summary>
        public string RelativePath { get; }

        /// <summary>
        /// the DirectoryInformation of the source folder
        /// </summary>
        public IDirectoryInformation DirectoryInformation { get; private set; }

        /// <summary>
        /// Adds the necessary properties from a ProcessFolder, to show it on the frontend, for items filtered out by the file name filter.
        /// </summary>
        /// <param name="processFolder">ProcessFolder instance</param>
        public ProcessFilteredFolder(ProcessFolder processFolder)
        {
            // Index and path are copied from the ProcessFolder so the filtered folder stays in the
            // same list position.
            Index = processFolder.Index;
            RelativePath = processFolder.RelativePath;
            // The DirectoryInformation reference is shared with the ProcessFolder it came from.
            DirectoryInformation = processFolder.DirectoryInformation;
        }
    }
}
