/*
 * Contract for writing a manifest for a location from collected file hashes and scopes.
 * File-system access is passed in as delegates, and the written file name comes back through the
 * out parameter.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Interfaces
{
    public interface IMhlCreation
    {
        bool CreateMHL(string location, 
            string sourceLabel, 
            Func<string, bool> fileExists, 
            Func<string, bool> createFolderIfNotExists, 
            Func<String, String, int> getFileCount,
            Func<string, FileMode, FileAccess, Stream> getStream,
            CreatorInfo creatorInfo, 
            List<FileHashInfo> fileHashes, 
            HashSet<string> scopes, 
            MhlProcess processType,
            string[] IgnorePatterns, 
            Dictionary<string, string> sourceReview, 
            Dictionary<string, Dictionary<string, string>> clipReview,
            out string fileName);
    }
}
