using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Representation of the file to verify
    /// </summary>
    public class ProcessVerify : IProcess
    {
        /// <summary>
        /// The source file index
        /// </summary>
        public long Index { get; }

        /// <summary>
        /// Filename without directory
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Filename extension
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// Gets the expected file size
        /// </summary>
        public long ExpectedFileSize { get; }

        /// <summary>
        /// Gets the expected file modification date
        /// </summary>
        public DateTime ExpectedModificationDate { get; }

        /// <summary>
        /// Gets the expected hash
        /// </summary>
        public string ExpectedHash { get; }

        /// <summary>
        /// Gets the expected hash type
        /// </summary>
        public Resources.Types.HashTypeEnum HashType { get; }

        /// <summary>
        /// the FileInformation of the file
        /// </summary>
        public FileInformation FileInformation { get; set; }

        /// <summary>
        /// Initializes a new instance of ProcessVerify
        /// </summary>
        /// <param name="index">Source file index</param>
        /// <param name="fileName">Filename</param>
        /// <param name="extension">Filename extension</param>
        /// <param name="expectedFileSize">Expected file size</param>
        /// <param name="expectedModificationDate">Expected file modification date</param>
        /// <param name="expectedHash">Expected hash</param>
        /// <param name="hashType">Expected type of hash</param>
        public ProcessVerify(long index, string fileName, string extension, long expectedFileSize, DateTime expectedModificationDate, string expectedHash, Resources.Types.HashTypeEnum hashType)
        {
            // Every expected value is given at construction and exposed read-only; only
            // FileInformation can be set later.
            Index = index;
            FileName = fileName;
            Extension = extension;
            ExpectedFileSize = expectedFileSize;
            ExpectedModificationDate = expectedModificationDate;
            ExpectedHash = expectedHash;
            HashType = hashType;
        }
    }
}
