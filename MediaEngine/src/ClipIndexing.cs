/*
 * Decides which files under the given paths become clips and groups them by folder into a report.
 * Each path is either a single file checked on the spot or a folder that IndexFoldersWithRegex
 * walks recursively. A candidate must pass the codec whitelist, the caller's blacklist and the
 * filter rules, and PassesFilter does the name matching for both lists. Each folder's list of
 * survivors is then offered to the codecs in a fixed order. One report is passed through all calls
 * by ref, and when a clip limit is set it is trimmed after the path that reaches the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.Filter;
using log4net;
using MediaEngine.Interfaces;
using MediaEngine.Codecs;
using MediaEngine.Reports;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
using IReport = MediaEngine.Interfaces.IReport;
using System.IO;
using System.Threading;

namespace MediaEngine
{
    public static class ClipIndexing
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Merges the whitelist filters of every supported codec and drops entries whose Value
        /// strings are equal under WhiteListComparer, so a value shared by two codecs is tested
        /// once.
        /// </summary>
        internal static IReadOnlyList<IWhiteList> GetSupportedCodecsWhiteListFilters()
        {
            return
                new HashSet<IWhiteList>(
                    GetSupportedCodecs().SelectMany(codec => codec.WhiteListFilters),
                    new WhiteListComparer()).ToArray().AsReadOnly();
        }

        /// <summary>
        /// Builds fresh codec instances on each call. The order matters because
        /// AddMediaInFolderToReport stops once the file list is empty, so CodecBase, last in line,
        /// runs only if files remain after the other three.
        /// </summary>
        internal static IReadOnlyList<ICodec> GetSupportedCodecs()
        {
            return new ICodec[] { new CodecR3d(), new CodecAri(), new CodecBlackMagic(), new CodecBase() }.AsReadOnly();
        }

        /// <summary>
        /// Returns the report, or null when the token cancels a folder walk. A clipLimit of -1
        /// means no limit. A path for which neither IsFile nor IsFolder holds is skipped without
        /// notice.
        /// </summary>
        public static IReport BuildMediaQueue(string[] paths, IReadOnlyList<IBlackList> blackListFilters, IFilterRule[] filterRules, CancellationToken token, int clipLimit = -1)
        {
            IReport report = new Report();
            try
            {
                var whiteListFilters = GetSupportedCodecsWhiteListFilters();
                var codecs = GetSupportedCodecs();

                foreach (var path in paths)
                {
                    if (FenleNex.Win.SharedDependencies.Utilities.FileSystem.FileFolderHelper.IsFile(path))
                    {
                        // A single file gets the same three checks as files found in folders, and
                        // its blacklist test looks only at the file name, not at the folders above
                        // it.
                        if (path.PassesWhiteListFilter(true, whiteListFilters) &&
                            path.PassesBlackListFilter(true, blackListFilters, false) &&
                            FilterRuleHelper.Pass(filterRules,
                                                  new FileInformation(
                                                      path)))
                        {
                            AddMediaInFolderToReport(Path.GetDirectoryName(path), new List<string>{ path}, codecs, clipLimit, ref report);
                        }
                    }
                    else if (FenleNex.Win.SharedDependencies.Utilities.FileSystem.FileFolderHelper.IsFolder(path))
                    {
                        IndexFoldersWithRegex(path, blackListFilters, whiteListFilters, filterRules, codecs, token, clipLimit, ref report);
                    }

                    //when a clipLimit is defined
                    if (clipLimit > -1)
                    {
                        //check if we reached the clipLimit
                        if (report.Folders.Sum(f => f.Media.Count) >= clipLimit)
                        {
                            //count the clips over different folders
                            var i = 0;
                            var j = 0;

                            //cap all folders to limit the nr of clips
                            report.Folders = report.Folders.TakeWhile(folder =>
                            {
                                // i counts clips offered across all folders and j counts clips
                                // kept, so the inner TakeWhile keeps clips until clipLimit have
                                // been seen and the outer keeps a folder while the running total
                                // stays within the limit. With a limit of 5 and folders of 3, 4
                                // and 2 clips, the first keeps 3 (j=3) and the second keeps 2
                                // (j=5). The third keeps 0, but j is still 5, so it stays in the
                                // list with no media.
                                folder.Media = folder.Media.TakeWhile(clip =>
                                                                      {
                                                                          return i++ < clipLimit;
                                                                      }).ToList();

                                j += folder.Media.Count;
                                return j <= clipLimit;
                            }).ToList();
                            // The limit is checked only after a whole path has been indexed, so
                            // one large folder tree can collect more than clipLimit clips before
                            // this trim, and the paths after it are not visited.
                            break;
                        }
                    }
                }
                return report;
            }
            catch (OperationCanceledException)
            {
                // Only the folder walk checks the token, and the caller gets null here instead of
                // a partial report.
                _logger.Info("User canceled Indexing");
                return null;
            }

        }

        /// <summary>
        /// Indexes one folder depth-first: it adds the folder's passing files to the report and
        /// then descends into its subfolders. topLevel is true only for the folder the caller
        /// named, so only that folder's blacklist test checks every segment of its full path, while
        /// subfolders are tested by their own name.
        /// </summary>
        private static void IndexFoldersWithRegex(string directory, IReadOnlyList<IBlackList> blackListfilters, IReadOnlyList<IWhiteList> whiteListfilters, IFilterRule[] filterRules, IReadOnlyList<ICodec> supportedCodecs, CancellationToken token, int clipLimit, ref IReport report, bool topLevel = true)
        {
            // The token is checked once per folder, so cancellation takes effect between folders.
            token.ThrowIfCancellationRequested();

            // A blacklisted folder is skipped with its whole subtree, because the recursion
            // happens further down.
            if (!directory.PassesBlackListFilter(false, blackListfilters, topLevel))
            {
                _logger.Debug("Ignoring folder: '" + directory + "' from BlackList");
                return;
            }

            string[] foundFiles;
            string[] illegalChars;
            string errorMessage;

            // If the listing fails or the folder fails a filter rule, neither its files nor its
            // subfolders are visited.
            if (FenleNex.Win.SharedDependencies.Utilities.FileSystem.FileFolderHelper.GetFilesFromDirectory(directory, out foundFiles, out illegalChars, out errorMessage) && FilterRuleHelper.Pass(filterRules, new DirectoryInformation(directory)))
            {
                var mediaFiles = new List<string>();
                foreach (var file in foundFiles)
                {
                    if (file.PassesWhiteListFilter(true, whiteListfilters) &&
                        file.PassesBlackListFilter(true, blackListfilters, false) &&
                        FilterRuleHelper.Pass(filterRules,
                                              new FileInformation(file)))

                    {
                        mediaFiles.Add(file);
                    }
                }
                if (illegalChars != null && illegalChars.Length > 0)
                {
                    foreach (var illigalChar in illegalChars)
                    {
                        _logger.Debug("Encountered illegal characters in path: '" + illigalChar + "'");
                    }
                }

                // This runs even when mediaFiles is empty, so the first codec still sees the empty
                // list.
                AddMediaInFolderToReport(directory, mediaFiles, supportedCodecs, clipLimit, ref report);

                string[] subDirectories = null;
                string[] illegalSubDirectoryChars = null;
                if (FenleNex.Win.SharedDependencies.Utilities.FileSystem.FileFolderHelper.GetDirectoriesFromDirectory(directory, ref subDirectories, ref illegalSubDirectoryChars, ref errorMessage))
                {
                    foreach (var subDirectory in subDirectories)
                    {
                        IndexFoldersWithRegex(subDirectory, blackListfilters, whiteListfilters, filterRules, supportedCodecs, token, clipLimit, ref report, false);
                    }
                    if (illegalSubDirectoryChars != null && illegalSubDirectoryChars.Length > 0)
                    {
                        foreach (var illigalChar in illegalSubDirectoryChars)
                        {
                            _logger.Debug("Encountered illegal characters in path: '" + illigalChar + "'");
                        }
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Passes the file list by ref through each codec in turn, so a codec can change the list
        /// the next one gets. The loop ends as soon as a codec leaves the list empty, and later
        /// codecs are not called.
        /// </summary>
        private static void AddMediaInFolderToReport(string directory, List<string> mediaFiles, IReadOnlyList<ICodec> supportedCodecs, int clipLimit, ref IReport report)
        {
            foreach (var codec in supportedCodecs)
            {
                codec.ProcessMediaInFolder(directory, ref mediaFiles, ref report);
                if (mediaFiles.Count == 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// A name that matches any filter fails, and an empty filter list lets everything pass.
        /// testFullPath defaults to true here, unlike the whitelist.
        /// </summary>
        internal static bool PassesBlackListFilter(this string item, bool isFile,  IReadOnlyList<IBlackList> filters, bool testFullPath = true)
        {
            return item.PassesFilter(true, isFile, filters, testFullPath);
        }
        
        /// <summary>
        /// A name passes only if at least one filter matches, so an empty filter list rejects every
        /// item.
        /// </summary>
        internal static bool PassesWhiteListFilter(this string item, bool isFile, IReadOnlyList<IWhiteList> filters, bool testFullPath = false)
        {
            return item.PassesFilter(false, isFile, filters, testFullPath);
        }

        /// <summary>
        /// The result starts as block, so a blacklist test starts out passing and a whitelist test
        /// starts out failing. Any match flips the result to !block, and further matches set the
        /// same value. FolderName filters apply only to folders, FileName and Extension filters
        /// only to files, and the two wildcard kinds to both. All comparisons ignore case.
        /// </summary>
        internal static bool PassesFilter(this string item, bool block, bool isFile, IReadOnlyList<IBlackWhiteList> filters, bool testFullPath)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                throw new ArgumentException("The provided file is null or empty");
            }
            if (filters == null)
            {
                throw new ArgumentNullException("The provided filter list is null");
            }

            var passesFilter = block;
            // With testFullPath, every non-empty path segment is tested; otherwise only the text
            // after the last separator is tested. With '\' as the separator,
            // 'C:\Shoot\A001\clip.R3D' gives 'C:', 'Shoot', 'A001' and 'clip.R3D', or just
            // 'clip.R3D'.
            var itemFileParts = testFullPath ? item.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries) : new[] { item.Substring(item.LastIndexOf(Path.DirectorySeparatorChar) + 1) };
            
            foreach (var filter in filters)
            {
                if (filter is FolderName && !isFile)
                {
                    foreach (var part in itemFileParts)
                    {
                        if (part.Equals(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passesFilter = !block;
                        }
                    }
                }
                
                if (filter is FileName && isFile)
                {
                    foreach (var part in itemFileParts)
                    {
                        if (part.Equals(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passesFilter = !block;
                        }
                    }
                }

                if (filter is Extension && isFile)
                {
                    foreach (var part in itemFileParts)
                    {
                        // Extension is a suffix test, so a value of '.r3d' matches 'clip.R3D'.
                        if (part.EndsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passesFilter = !block;
                        }
                    }

                }

                else if (filter is WildCardStart)
                {
                    foreach (var part in itemFileParts)
                    {
                        // WildCardStart is a prefix test and WildCardEnd a suffix test on each
                        // tested segment.
                        if (part.StartsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passesFilter = !block;
                        }
                    }
                }
                else if (filter is WildCardEnd)
                {
                    foreach (var part in itemFileParts)
                    {
                        if (part.EndsWith(filter.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passesFilter = !block;
                        }
                    }
                }
            }

            return passesFilter;
        }
    }
}
