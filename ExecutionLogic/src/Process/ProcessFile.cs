using IBusinessLogic.Entities.Process;
using OffShootSettings;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using System;
using System.IO;
using System.Threading;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Source file to process and move
    /// </summary>
    public class ProcessFile : IProcess
    {
        /// <summary>
        /// the FileInformation of the source file
        /// </summary>
        public IFileInformation FileInformation { get; private set; }

        /// <summary>
        /// The source file index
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
        /// Gets the renamed filename; same as Filename if renaming is disabled
        /// </summary>
        public string RenamedFileName { get; private set; }

        /// <summary>
        /// Gets the relative path with the renamed filename (the SHA256 hash is not yet known).
        /// </summary>
        public string RenamedRelativePath { get; private set; }

        /// <summary>
        /// Gets or sets the source file hash; this is returned by the HashActive operation
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Gets or sets the modified state; as a result two hash are calculated; there are no popup for overwrite, since those are generated internally
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Initializes a new instance of ProcessFile
        /// </summary>
        /// <param name="index">Source file index (for listing)</param>
        /// <param name="root">Source folder</param>
        /// <param name="file">Source file path</param>
        /// <param name="renamePattern">Rename pattern</param>
        /// <param name="sortIntoFoldersFormat">Sort into folders json format</param>
        /// <param name="fileCounter">next index of the file counter</param>
        /// <param name="flattenFolders">A bool deciding whether to generate and use relative paths.</param>
        /// <param name="sortIntoFolders">A bool deciding sort into folders to generate and use paths based on the given format.</param>
        /// <param name="getFileInformation">Method to get file information based on a file location</param>
        public ProcessFile(long index, string root, string file, string renamePattern, string sortIntoFoldersFormat, long fileCounter, bool flattenFolders, bool sortIntoFolders, Func<string, IFileInformation> getFileInformation)
        {
            // Modified starts false for every new file; nothing in this constructor sets it, so
            // only a caller can mark the file as modified.
            Modified = false;
            Index = index;

            // FileInformation is fetched once here and everything below reads from it, so the
            // name, extension and creation date all come from the same snapshot.
            FileInformation = getFileInformation(file);
            FileName = FileInformation.Name;

            // Sort-into-folders applies only when the flag is set and a format is given; with a
            // null format the flattenFolders or relative-path branch is used instead.
            if (sortIntoFolders && sortIntoFoldersFormat != null)
            {
                // Padded counter tokens are replaced before the plain counter token. The plain
                // token shares their prefix, so replacing it first would break the padded ones.
                for (int i = 1; i < 7; i++) // Generate file counter values with padded zero's; create 6 possible results
                {
                    // The padding marker has i-1 zeros followed by a 1: "1" for i=1, "0001" for
                    // i=4, "000001" for i=6. Each marker selects a counter width of i digits.
                    var padding = new string('0', i - 1) + "1";
                    // With fileCounter 7 and i=3, the token whose padding is "001" becomes "007".
                    sortIntoFoldersFormat = sortIntoFoldersFormat.Replace(SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}') + $" {padding}" + "}", fileCounter.ToString("D" + i.ToString()));
                }

                var fileExtension = Path.GetExtension(FileName);
                // The leading dot is removed so that an extension used as a folder name reads
                // "jpg", not ".jpg". A file with no extension gives an empty string.
                fileExtension = fileExtension.StartsWith(".") ? fileExtension[1..] : fileExtension;

                // The leading backslash is trimmed because a root backslash is added back when
                // RelativePath is built. Any token left unmatched stays in the path as literal
                // text.
                sortIntoFoldersFormat = sortIntoFoldersFormat.TrimStart(Path.DirectorySeparatorChar).Replace(SettingProvider.Instance.VAR_FILENAME, Path.GetFileNameWithoutExtension(FileName))
                    .Replace(SettingProvider.Instance.VAR_FILECOUNTER, fileCounter.ToString("D" + 6.ToString()))
                    .Replace(SettingProvider.Instance.VAR_FILE_EXTENSION, fileExtension)
                    .Replace(SettingProvider.Instance.VAR_FILE_YEAR4, FileInformation.CreationTimeUtc.ToLocalTime().ToString("yyyy"))
                    .Replace(SettingProvider.Instance.VAR_FILE_YEAR2, FileInformation.CreationTimeUtc.ToLocalTime().ToString("yy"))
                    .Replace(SettingProvider.Instance.VAR_FILE_MONTH, FileInformation.CreationTimeUtc.ToLocalTime().ToString("MM"))
                    .Replace(SettingProvider.Instance.VAR_FILE_DAY, FileInformation.CreationTimeUtc.ToLocalTime().ToString("dd"))
                    .Replace(SettingProvider.Instance.VAR_FILE_HOUR, FileInformation.CreationTimeUtc.ToLocalTime().ToString("HH"))
                    .Replace(SettingProvider.Instance.VAR_FILE_MINUTE, FileInformation.CreationTimeUtc.ToLocalTime().ToString("mm"))
                    .Replace(SettingProvider.Instance.VAR_FILE_SECOND, FileInformation.CreationTimeUtc.ToLocalTime().ToString("ss"));
                // The original file name is appended here; renaming is applied later to the last
                // path segment only.
                RelativePath = Path.DirectorySeparatorChar + sortIntoFoldersFormat + Path.DirectorySeparatorChar + Path.GetFileName(file);
            }
            else
            {
                // When folders are not flattened, the root prefix is removed by string Replace,
                // which also removes any later occurrence of the same text inside the path.
                RelativePath = flattenFolders ? Path.DirectorySeparatorChar + Path.GetFileName(file) : file.Replace(root.TrimEnd(Path.DirectorySeparatorChar), string.Empty);
            }
            // A null renamePattern leaves the name unchanged. An empty pattern still runs this
            // branch and produces the extension alone.
            if (renamePattern != null)
            {
                for (int i = 1; i < 7; i++) // Generate file counter values with padded zero's; create 6 possible results
                {
                    var padding = new string('0', i - 1) + "1";
                    renamePattern = renamePattern.Replace(SettingProvider.Instance.VAR_FILECOUNTER.TrimEnd('}') + $" {padding}" + "}", fileCounter.ToString("D" + i.ToString()));
                }
                // Here the extension token keeps its dot, unlike the sort-into-folders case. The
                // real extension is then appended again after all tokens are replaced.
                RenamedFileName = renamePattern.Replace(SettingProvider.Instance.VAR_FILENAME, Path.GetFileNameWithoutExtension(FileName))
                   .Replace(SettingProvider.Instance.VAR_FILECOUNTER, fileCounter.ToString("D" + 6.ToString()))
                   .Replace(SettingProvider.Instance.VAR_FILE_EXTENSION, Path.GetExtension(FileName))
                   .Replace(SettingProvider.Instance.VAR_FILE_YEAR4, FileInformation.CreationTimeUtc.ToLocalTime().ToString("yyyy"))
                   .Replace(SettingProvider.Instance.VAR_FILE_YEAR2, FileInformation.CreationTimeUtc.ToLocalTime().ToString("yy"))
                   .Replace(SettingProvider.Instance.VAR_FILE_MONTH, FileInformation.CreationTimeUtc.ToLocalTime().ToString("MM"))
                   .Replace(SettingProvider.Instance.VAR_FILE_DAY, FileInformation.CreationTimeUtc.ToLocalTime().ToString("dd"))
                   .Replace(SettingProvider.Instance.VAR_FILE_HOUR, FileInformation.CreationTimeUtc.ToLocalTime().ToString("HH"))
                   .Replace(SettingProvider.Instance.VAR_FILE_MINUTE, FileInformation.CreationTimeUtc.ToLocalTime().ToString("mm"))
                   .Replace(SettingProvider.Instance.VAR_FILE_SECOND, FileInformation.CreationTimeUtc.ToLocalTime().ToString("ss")) +
                   Path.GetExtension(FileName);
                // The renamed name replaces everything after the last separator. If no separator
                // is found, LastIndexOf gives -1, the slice is empty, and the result is just the
                // renamed name.
                RenamedRelativePath = RelativePath[..(RelativePath.LastIndexOf(Path.DirectorySeparatorChar) + 1)] + RenamedFileName;
            }
            else
            {
                RenamedFileName = FileName;
                RenamedRelativePath = RelativePath;
            }
        }

        /// <summary>
        /// Update Renamed File Name with content Date
        /// </summary>
        /// <param name="contentDate"></param>
        public void UpdateRenamedFileNameWithContentDate(DateTime contentDate)
        {
            // Content-date tokens are not resolved in the constructor. This call fills them in
            // once the content date is known. Calling it again has no effect, because the tokens
            // have already been replaced.
            RenamedFileName = RenamedFileName.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR4, contentDate.ToLocalTime().ToString("yyyy"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_YEAR2, contentDate.ToLocalTime().ToString("yy"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_MONTH, contentDate.ToLocalTime().ToString("MM"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_DAY, contentDate.ToLocalTime().ToString("dd"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_HOUR, contentDate.ToLocalTime().ToString("HH"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_MINUTE, contentDate.ToLocalTime().ToString("mm"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_SECOND, contentDate.ToLocalTime().ToString("ss"));

            // The same replacement runs on the relative path so that folder names built from
            // content-date tokens are resolved as well.
            RenamedRelativePath = RenamedRelativePath.Replace(SettingProvider.Instance.VAR_CONTENT_YEAR4, contentDate.ToLocalTime().ToString("yyyy"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_YEAR2, contentDate.ToLocalTime().ToString("yy"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_MONTH, contentDate.ToLocalTime().ToString("MM"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_DAY, contentDate.ToLocalTime().ToString("dd"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_HOUR, contentDate.ToLocalTime().ToString("HH"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_MINUTE, contentDate.ToLocalTime().ToString("mm"))
                                            .Replace(SettingProvider.Instance.VAR_CONTENT_SECOND, contentDate.ToLocalTime().ToString("ss"));
        }

        /// <summary>
        /// Increment the ProcessCount
        /// </summary>
        public void IncrementProcessCount()
        {
            // Interlocked keeps the count correct when several threads process the same item; this
            // is why ProcessCount is a public field and not a property.
            Interlocked.Increment(ref ProcessCount);
        }

        /// <summary>
        /// Amount of times this item has been processed
        /// </summary>
        public int ProcessCount;
    }
}
