/*
 * Models a tree of manifest folders, and the three steps must run in order. CreateScopeTree builds
 * child scopes from a shared list of relative paths, in which each folder must come before its
 * subfolders. AddFileHashes then gives each file to the deepest scope containing it. CreateMHL
 * writes manifests bottom-up, so children have saved and set MhlFileName and MhlC4Hash before
 * their parent passes them to AddMhlReferencesToManifest. CreateMHL reads FileHashInfos, which
 * stays null until AddFileHashes runs.
 */
using FenleNex.Win.SharedDependencies.MHL.Scopes;

namespace FenleNex.Win.SharedDependencies.MHL.Scopes
{
    internal class Scope
    {
        public string AbsolutePath { get; }
        public string RelativePath { get; }
        public string MhlFileName { get; private set; }
        public string MhlC4Hash { get; private set; }

        public List<Scope> Scopes { get; }
        public List<FileHashInfo> FileHashInfos { get; private set; }

        /// <summary>
        /// An empty RelativePath marks the root scope, and every child records its own relative
        /// path.
        /// </summary>
        public Scope(string absolutePath, string relativePath = "")
        {
            this.AbsolutePath = absolutePath;
            this.RelativePath = relativePath;
            this.Scopes = new List<Scope>();
        }

        public void CreateScopeTree(List<string> scopePaths)
        {
            // Finds the folder that relative paths hang from by cutting RelativePath off the end
            // of AbsolutePath. For example, D:\card\A with relative path A gives D:\card\. If the
            // suffix doesn't match, Replace removes every occurrence instead.
            string parentAbsolutePath = string.IsNullOrEmpty(this.RelativePath) ? this.AbsolutePath : this.AbsolutePath.EndsWith(this.RelativePath) ? this.AbsolutePath.Substring(0, this.AbsolutePath.Length - this.RelativePath.Length) : this.AbsolutePath.Replace(this.RelativePath, string.Empty);

            // Consumes paths from the front while they lie inside this scope; the root accepts any
            // path. The list is shared and shrinks through recursion, so a child removes its own
            // descendants before this loop sees the next sibling.
            while (scopePaths.Count > 0 && IsWithin(scopePaths[0], this.RelativePath, StringComparison.CurrentCulture))
            {
                var absoluteScopePath = System.IO.Path.Combine(parentAbsolutePath, scopePaths[0]);
                // If Path.Combine returns a path outside this scope, this level ends. This
                // happens, for example, with a rooted entry, which Combine returns unchanged.
                if (absoluteScopePath.StartsWith(this.AbsolutePath))
                {
                    var scope = new Scope(absoluteScopePath, scopePaths[0]);
                    this.Scopes.Add(scope);
                    // The path is removed before recursing so the child starts with the next
                    // candidates.
                    scopePaths.RemoveAt(0);
                    scope.CreateScopeTree(scopePaths);
                }
                else
                {
                    // The path stays in the list for the callers' loops to test.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true only when path lies strictly below folder: it must start with folder, with
        /// trailing separators trimmed, followed by a separator. For example, folder "A/" matches
        /// "A\B" but not "AB" or "A" itself. An empty folder matches everything.
        /// </summary>
        private static bool IsWithin(string path, string folder, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return true;
            }
            string trimmed = folder.TrimEnd('\\', '/');
            return path.StartsWith(trimmed, comparison) && path.Length > trimmed.Length && (path[trimmed.Length] == '\\' || path[trimmed.Length] == '/');
        }
        /// <summary>
        /// Children run first so deeper scopes claim their files. Each scope then takes the files
        /// left under its AbsolutePath and removes them from the shared list through ref, so a
        /// parent keeps only files outside every child.
        /// </summary>
        internal void AddFileHashes(ref List<FileHashInfo> fileHashInfos)
        {
            if (this.Scopes.Count > 0)
            {
                foreach (var scope in this.Scopes)
                {
                    scope.AddFileHashes(ref fileHashInfos);
                }
            }

            // Matching is case-insensitive; for example, D:\card\A\clip.mov goes to the scope at
            // D:\card\A.
            this.FileHashInfos = fileHashInfos.FindAll(fhi => IsWithin(fhi.FileNameDestination, AbsolutePath, StringComparison.InvariantCultureIgnoreCase));
            fileHashInfos = fileHashInfos.Except(FileHashInfos).ToList();
        }

        /// <summary>
        /// Writes each child's manifest first, then this scope's own into AbsolutePath\ascmhl,
        /// passing the same manifest object to every scope. The result is false if any child, save
        /// or chain step fails.
        /// </summary>
        internal bool CreateMHL(HashListType manifest, string sourceLabel, Dictionary<string, Dictionary<string, string>> clipReview, Func<string, bool> fileExists, Func<string, bool> createFolderIfNotExists, Func<String, String, int> getFileCount, Func<string, FileMode, FileAccess, Stream> getStream, string xsdLocation)
        {
            bool returnValue = true;
            foreach (var subScope in this.Scopes)
            {
                // &= evaluates the call every time, so remaining children are still written after
                // one fails.
                returnValue &= subScope.CreateMHL(manifest, sourceLabel, clipReview, fileExists, createFolderIfNotExists, getFileCount, getStream, xsdLocation);
            }
            AscMhlHelper.AddFilesToManifest(this.AbsolutePath, manifest, this.FileHashInfos, clipReview);
            AscMhlHelper.AddMhlReferencesToManifest(manifest, this.AbsolutePath, this.Scopes);

            var path = System.IO.Path.Combine(this.AbsolutePath, "ascmhl");
            createFolderIfNotExists(path);
            var rv = AscMhlHelper.SaveManifest(manifest, sourceLabel, path, getFileCount, getStream, out string mhlFileName);

            // Set even when saving fails, so it may name a file that wasn't written.
            MhlFileName = mhlFileName;

            // The chain is created or updated only after a successful save; otherwise MhlC4Hash
            // keeps its earlier value, which is null at first.
            if (rv)
            {
                rv &= AscMhlHelper.CreateOrUpdateChain(path, xsdLocation, mhlFileName, fileExists, getStream, out string mhlC4Hash);
                MhlC4Hash = mhlC4Hash;
            }

            return returnValue & rv;
        }
    }
}
