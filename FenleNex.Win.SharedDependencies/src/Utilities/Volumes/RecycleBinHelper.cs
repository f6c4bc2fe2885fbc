using System;
using System.IO;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Volumes
{
    public static class RecycleBinHelper
    {
        /// <summary>
        /// The size of what the recycle bin of the volume ($RECYCLE.BIN at its root) holds; 0 when
        /// it has none or it can not be read.
        /// </summary>
        public static long GetSizeOfRecycleBin(string rootPath)
        {
            try
            {
                var recycleBin = Path.Combine(rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, "$RECYCLE.BIN");
                if (!Directory.Exists(recycleBin))
                {
                    return 0;
                }

                return new DirectoryInfo(recycleBin).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
