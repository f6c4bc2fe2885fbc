using System;
using System.Globalization;
using System.IO;
using Amazon.S3.Model;
using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;

namespace FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo
{
    /// <summary>
    /// Converts between the paths the program uses (folders joined with the system's separator) and
    /// S3 keys (joined with "/"), and carries file properties in an object's user metadata.
    /// </summary>
    public static class S3PathExtensions
    {
        private const string _creationTimeKey = "creation-time-utc";
        private const string _lastWriteTimeKey = "last-write-time-utc";
        private const string _lastAccessTimeKey = "last-access-time-utc";
        private const string _attributesKey = "attributes";

        /// <summary>
        /// "clips\day1\a.mov" gives "clips/day1/a.mov"; as a directory "clips\day1" gives
        /// "clips/day1/", and an empty path gives "" (the bucket's root).
        /// </summary>
        public static string ParseToS3Path(this string path, bool isDirectory = false)
        {
            var key = (path ?? string.Empty).Replace('\\', '/').Trim('/');

            if (isDirectory && key.Length > 0)
            {
                key += "/";
            }

            return key;
        }

        /// <summary>
        /// "clips/day1/a.mov" gives "clips\day1\a.mov" on Windows; a directory key loses its
        /// trailing "/", so "clips/day1/" gives "clips\day1".
        /// </summary>
        public static string ParseToWindowsPath(this string key, bool isDirectory)
        {
            var path = (key ?? string.Empty).Replace('/', Path.DirectorySeparatorChar);

            return isDirectory ? path.TrimEnd(Path.DirectorySeparatorChar) : path;
        }

        /// <summary>
        /// Builds the file information of an object from the metadata written by AddFileInformation.
        /// Times that are not there stay DateTime.MinValue (no known date).
        /// </summary>
        public static IFileInformation ParseToIFileInformation(this MetadataCollection metadata, string path, long size)
        {
            var attributes = int.TryParse(metadata[_attributesKey], out var attributeValue) ? (FileAttributes)attributeValue : FileAttributes.Normal;

            return new FileInformation(path, size, attributes)
            {
                CreationTimeUtc = ParseTime(metadata[_creationTimeKey]),
                LastWriteTimeUtc = ParseTime(metadata[_lastWriteTimeKey]),
                LastAccessTimeUtc = ParseTime(metadata[_lastAccessTimeKey])
            };
        }

        /// <summary>
        /// Stores the file's times and attributes as user metadata of the object.
        /// </summary>
        public static void AddFileInformation(this MetadataCollection metadata, IFileInformation fileInformation)
        {
            if (fileInformation == null)
            {
                return;
            }

            metadata.Add(_creationTimeKey, fileInformation.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture));
            metadata.Add(_lastWriteTimeKey, fileInformation.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture));
            metadata.Add(_lastAccessTimeKey, fileInformation.LastAccessTimeUtc.ToString("o", CultureInfo.InvariantCulture));
            metadata.Add(_attributesKey, ((int)fileInformation.Attributes).ToString(CultureInfo.InvariantCulture));
        }

        private static DateTime ParseTime(string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time) ? time : DateTime.MinValue;
        }
    }
}
