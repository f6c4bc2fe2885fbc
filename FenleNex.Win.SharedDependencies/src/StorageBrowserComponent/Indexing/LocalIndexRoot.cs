/*
 * Top of a local index tree: a directory with no parent, optionally named after its volume, whose
 * enumerator members yield nothing.
 */
using System.Security.AccessControl;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing
{
    public class LocalIndexRoot : LocalIndexDirectory, IIndexRoot
    {
        public LocalIndexRoot(string path, string volumeName)
            : base(path, null)
        {
            // For example, volume "Data" with path "D:\" gives the name "Data (D:)".
            Name = volumeName + " (" + path.TrimEnd('\\') + ")";
        }

        public LocalIndexRoot(string path) : base(path, null)
        {
        }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return false;
        }

        public void Reset()
        {
        }
    }
}
