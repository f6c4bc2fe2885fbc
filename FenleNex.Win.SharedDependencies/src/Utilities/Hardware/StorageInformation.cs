using System;
using System.IO;
using System.Reflection;
using log4net;

namespace FenleNex.Win.SharedDependencies.Utilities.Hardware
{
    public static class StorageInformation
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The extended information of the volume at rootPath, as far as the volume itself tells
        /// it: read-only for optical media, its file system, and USB for
        /// removable media. Null when the volume can not be read.
        /// </summary>
        public static ExtendedStorageInformation GetExtendedDriveInfo(string rootPath, bool reload)
        {
            try
            {
                var root = rootPath.EndsWith(Path.DirectorySeparatorChar) ? rootPath : rootPath + Path.DirectorySeparatorChar;
                var driveInfo = new DriveInfo(root);
                var readOnly = driveInfo.DriveType == DriveType.CDRom;

                return new ExtendedStorageInformation(
                    readOnly ? AccessType.ReadOnly : AccessType.ReadWrite,
                    driveInfo.DriveFormat,
                    driveInfo.DriveType == DriveType.Removable ? "USB" : string.Empty,
                    string.Empty,
                    string.Empty);
            }
            catch (Exception exception)
            {
                _logger.Error($"No drive information for {rootPath}: {exception.Message}");
                return null;
            }
        }
    }
}
