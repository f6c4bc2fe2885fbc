/*
 * Carries one file's size, dates, source and destination names and paths, and a string per
 * supported hash algorithm. MainHashType names one of the algorithms in MHLSupportedHashTypeEnum.
 */
using FenleNex.Win.SharedDependencies.MHL.Interfaces;

namespace FenleNex.Win.SharedDependencies.MHL
{
    public class FileHashInfo : IHashType
    {
        public long Size { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastModificationDate { get; set; }
        public string FileNameSource { get; set; }
        public string RelativePathSource { get; set; }
        /// <summary>
        /// Scope.AddFileHashes tests this value case-insensitively against a scope's AbsolutePath.
        /// It therefore has to hold a full path under that folder, not a bare file name, for the
        /// file to be assigned to a scope.
        /// </summary>
        public string FileNameDestination { get; set; }
        public string RelativePathDestination { get; set; }
        public string CopySourceHash { get; set; }
        public string VerificationSourceHash { get; set; }
        public string HistorySourceHash { get; set; }
        public DateTime HashDate { get; set; }
        public string xxh64 { get; set; }
        public string md5 { get; set; }
        public string sha1 { get; set; }
        public string xxh3 { get; set; }
        public string xxh128 { get; set; }
        public string c4 { get; set; }
        public MHLSupportedHashTypeEnum MainHashType { get; set; }

    }
}
