using OffShootSettings;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Representation of the file to repair
    /// </summary>
    public class ProcessRepair : ProcessFile
    {
        /// <summary>
        /// Use temp file instead of source file
        /// </summary>
        public bool UseTempFile;

        /// <summary>
        /// Initializes a new instance of ProcessRepair
        /// </summary>
        /// <param name="index">Source file index (for listing)</param>
        /// <param name="file">Source file path</param>
        /// <param name="useTempFile">Use temp file instead of source file</param>
        /// <param name="getFileInformation">Method to get file information based on a file location</param>
        public ProcessRepair(int index, string file, bool useTempFile, Func<string, IFileInformation> getFileInformation) : base(index, file, file, SettingProvider.Instance.VAR_FILENAME, SettingProvider.Instance.VAR_SOURCENAME, -1, false, false, getFileInformation)
        {
            // The base constructor is called with root equal to file, so RelativePath is the whole
            // path with backslashes removed. It uses VAR_FILENAME as the rename pattern, counter
            // -1, and both folder options off.
            UseTempFile = useTempFile;
        }
    }
}
