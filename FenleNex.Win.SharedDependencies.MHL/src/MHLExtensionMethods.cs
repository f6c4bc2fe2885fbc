/*
 * Chooses the date to use for a file's hash, and which hash entry to keep when merging entries.
 * GetHashDate handles legacy Hash and HashType entries and falls back to the manifest creation
 * date when no hash date is set.
 */
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.Legacy;

namespace FenleNex.Win.SharedDependencies.MHL
{
    internal static class MHLExtensionMethods
    {
        public static bool GetHashDate(this IHashType hashType, DateTime mlhCreationDate, out DateTime hashDate)
        {
            // For any other IHashType, the method returns false and hashDate stays at MinValue.
            hashDate = DateTime.MinValue;

            if (hashType is Hash hashInfo)
            {
                // A hash date later than MinValue is used as it is; otherwise mlhCreationDate is
                // used.
                hashDate = hashInfo.HashDate > DateTime.MinValue ? hashInfo.HashDate : mlhCreationDate;
                return true;
            }
            else if (hashType is HashType type)
            {
                // Takes the latest date among the per-algorithm entries, and MaxOf skips null
                // entries. For example, md5 at 10:00 and xxh64 at 11:00 give 11:00.
                var maxDate = DateTime.MinValue.MaxOf(type.md5?.hashdate);
                maxDate = maxDate.MaxOf(type.sha1?.hashdate);
                maxDate = maxDate.MaxOf(type.c4?.hashdate);
                maxDate = maxDate.MaxOf(type.xxh64?.hashdate);
                maxDate = maxDate.MaxOf(type.xxh128?.hashdate);
                maxDate = maxDate.MaxOf(type.xxh3?.hashdate);

                hashDate = maxDate > DateTime.MinValue ? maxDate : mlhCreationDate;
                return true;
            }

            return false;
        }

        private static DateTime MaxOf(this DateTime instance, DateTime? dateTime) 
        {
            if (dateTime.HasValue)
            {
                return dateTime.Value > instance ? dateTime.Value : instance;
            }
            return instance;
        }
        /// <summary>
        /// Keeps newHash only when its action is original or verified and its hashdate is strictly
        /// later than the current one. Failed entries and equal dates keep currentHash, and a null
        /// currentHash accepts any qualifying newHash.
        /// </summary>
        public static HashFormatType UpdateHash(HashFormatType currentHash, HashFormatType newHash)
        {
            if (newHash != null && (newHash.action == ActionAttributeType.original || newHash.action == ActionAttributeType.verified))
            {
                if (currentHash == null || currentHash.hashdate < newHash.hashdate)
                {
                    return newHash;
                }
            }
            return currentHash;
        }

    }
}
