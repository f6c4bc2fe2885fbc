/*
 * Converts the per-slot results that file and folder workers return into copy, verification and
 * repair outcomes, and supplies the helpers around them: exception-to-reason mapping, hashing,
 * reuse of manifest hashes, black and white list filtering, buffer sizing, unique names and
 * process ordering. For a copy, ProcessIThreadProcessResults reads a fixed slot layout, compares
 * the source's read hashes with each destination's, and yields one CopyFileResult per destination.
 * CreateSourceVerificationQueue and CreateDestinationVerificationQueue turn the successful results
 * into ProcessVerify items, whose worker results ProcessVerificationProcessResult then reads.
 * Hashing runs in a fixed order: GetHashAlgoritm, CalculateHash for each chunk, a final
 * CalculateHash, then DigestHash. No method here keeps state between calls, and settings are read
 * from SettingProvider each time they are needed.
 */
namespace ExecutionLogic.Process
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Threading.Channels;
    using DataModels;
    using IBusinessLogic.Entities.BlackWhiteList;
    using IBusinessLogic.Entities.BufferSize;
    using IBusinessLogic.Entities.Nodes;
    using IBusinessLogic.Entities.Process;
    using IBusinessLogic.Entities.WorkFlow;
    using IBusinessLogic.Exceptions;
    using log4net;
    using Newtonsoft.Json;
    using OffShootSettings;
    using Resources.Types;
    using FenleNex.Win.SharedDependencies.MHL;
    using FenleNex.Win.SharedDependencies.MHL.Interfaces;
    using FenleNex.Win.SharedDependencies.MHL.Legacy;
    using FenleNex.Win.SharedDependencies.S3Controller.Exceptions;
    using FenleNex.Win.SharedDependencies.StorageBrowser.FileSystemInfo;
    using Hash = IBusinessLogic.Entities.Hash;
    using Legacy = FenleNex.Win.SharedDependencies.MHL.Legacy;

    public static partial class IOLogic
    {
        /// <summary>
        /// EnhanceProcessListWithExistingHashTypes drops any hash that begins with this prefix, so
        /// the file is left without a reused hash. The test is case-sensitive.
        /// </summary>
        private const string _trialPrefix = "TRIAL-";

        /// <summary>
        /// These codes are compared against the low 16 bits of an IOException's HResult in both
        /// GetFailureReasonByException overloads. Because this is an expression-bodied property,
        /// every read builds a new array, so no caller can change the list that others see.
        /// </summary>
        public static long[] DEVICENOTREADY_ERRORCODES => [2, 3, 0x15, 0x22, 0x1B1, 0x3EE, 0x35, 0x40, 0x37, 0x45D];

        /// <summary>
        /// One log4net logger for the class. In a static field initializer, GetCurrentMethod
        /// returns the static constructor, whose DeclaringType is IOLogic.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The content date is the earliest UTC creation time among the files that count as
        /// content. It is written to the list and, when the rename pattern uses it, pushed into
        /// every file's renamed name. If no file qualifies, ContentDate keeps whatever value it
        /// already had, and the rename step still runs when that value is set.
        /// </summary>
        private static void DetermineContentDate(ProcessListWithSize processListWithSize, bool contentDateIsUsedInRenamePattern)
        {
            // Only visible, non-empty files whose names do not start with a dot count; folders and
            // other process kinds are ignored. The query is lazy, so Count and Select below each
            // run it again.
            var fileProcesses = processListWithSize.ProcessList.Where(p => p is ProcessFile pF && !pF.FileInformation.Hidden && pF.FileInformation.Size > 0 && !pF.FileInformation.Name.StartsWith('.'));
            // The setting is a semicolon-separated list, and each entry is lower-cased and
            // trimmed: "A; b" gives "a" and "b". Empty entries are dropped before trimming, so an
            // entry made only of spaces survives as an empty string. Extensions are matched by
            // exact, case-sensitive equality with FileInformation.Extension.
            var extensionsFilter = OffShootSettings.SettingProvider.Instance.GetValue<string>("ContentDateIgnoreExtensions")
                .Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ext => ext.ToLowerInvariant().Trim()).ToArray();

            if (extensionsFilter.Length > 0)
            {
                fileProcesses = fileProcesses.Where(pf => !extensionsFilter.Contains((pf as ProcessFile).FileInformation.Extension));
            }

            // The count guard means Min only runs over a non-empty sequence; with no qualifying
            // file, ContentDate is not touched.
            if(fileProcesses.Count() > 0)
            {
                processListWithSize.ContentDate = fileProcesses.Select(pf => (pf as ProcessFile).FileInformation.CreationTimeUtc).Min();
            }

            // Every ProcessFile is renamed here, including the hidden, empty, dot-named and
            // ignored-extension files that were left out of the date calculation.
            if (processListWithSize.ContentDate != null && contentDateIsUsedInRenamePattern)
            {
                foreach (var fileProcess in processListWithSize.ProcessList.Where(p => p is ProcessFile))
                {
                    (fileProcess as ProcessFile).UpdateRenamedFileNameWithContentDate(processListWithSize.ContentDate.Value);
                }
            }
        }

        /// <summary>
        /// Each file is looked up by its full path in fileHashes, and the chosen algorithm's value
        /// is copied into process.Hash. A legacy record is used only when its size equals the file
        /// size and its modification date is within two seconds of the file's. A HashType record is
        /// always used, but a difference in size or date sets Modified. A file with no record keeps
        /// whatever Hash it had.
        /// </summary>
        public static void EnhanceProcessListWithExistingHashTypes(Dictionary<string, IHashType> fileHashes, List<IProcess> processList, HashTypeEnum hashTypeToUse)
        {
            // Get the hash function we are interested in.
            var getHashFunction = GetLegacyHashFunction(hashTypeToUse);
            // The two selectors map the configured algorithm to a field of each record shape. An
            // algorithm that a shape does not carry yields an empty string.
            var getHashTypeFunction = GetHashFunction(hashTypeToUse);
            foreach (ProcessFile process in processList.Where(p => p is ProcessFile))
            {
                // Try to find the filename in the list of existing hash files.
                if (fileHashes.TryGetValue(process.FileInformation.FullPath, out IHashType fileHash))
                {
                    // The as-cast gives null for any other record shape, so only legacy records
                    // enter this branch.
                    Legacy.Hash legacyFileHash = fileHash as Legacy.Hash;
                    if (legacyFileHash != null && legacyFileHash.Size == process.FileInformation.Size)
                    {
                        // The try covers reading the record's date. A FormatException from
                        // LastModificationDate is logged at debug level and the hash stays unset.
                        try
                        {
                            // Check if the dates are the same
                            if(IOLogic.AreDatesEqualOnLowAccuracy(process.FileInformation.LastWriteTimeUtc, legacyFileHash.LastModificationDate.ToUniversalTime()))
                            {
                                process.Hash = getHashFunction(legacyFileHash);
                            }
                        }
                        catch (System.FormatException formatException)
                        {
                            _logger.Debug($"Exception occurred accessing LastModificationDate: {formatException.Message}");
                        }
                    }

                    FenleNex.Win.SharedDependencies.MHL.HashType hashTypeFileHash = fileHash as HashType;
                    if (hashTypeFileHash != null)
                    {
                        // The hash is taken before the size and date checks, so a changed file
                        // still carries the record's value, and Modified marks it as differing
                        // from the record. Size is compared as text: the file's Size is formatted
                        // with ToString and compared with the record's string, so a record size of
                        // "1048576" matches a 1,048,576-byte file.
                        process.Hash = getHashTypeFunction(hashTypeFileHash);
                        if(hashTypeFileHash.path.size != process.FileInformation.Size.ToString() || !IOLogic.AreDatesEqualOnLowAccuracy(process.FileInformation.LastWriteTimeUtc, hashTypeFileHash.path.lastmodificationdate.ToUniversalTime()))
                        {
                            process.Modified = true;
                        }
                    }
                }
                
                // This check runs for every file, with or without a record, so a trial hash that
                // was set before this call is cleared too. An empty string from the selectors
                // stays, because it does not start with the prefix.
                if(process.Hash != null && process.Hash.StartsWith(_trialPrefix))
                {
                    process.Hash = null;
                }
            }
        }

        /// <summary>
        /// Each selector reads one algorithm's node of a HashType record. A missing node, or an
        /// algorithm not listed here such as NONE or C4, gives an empty string rather than null.
        /// </summary>
        private static Func<HashType, string?> GetHashFunction(HashTypeEnum hashTypeToUse)
        {
            return hashTypeToUse switch
            {
                HashTypeEnum.XXH64 => (HashType hash) => hash.xxh64?.Value ?? string.Empty,
                HashTypeEnum.MD5 => (HashType hash) => hash.md5?.Value ?? string.Empty,
                HashTypeEnum.SHA1 => (HashType hash) => hash.sha1?.Value ?? string.Empty,
                HashTypeEnum.XXH3 => (HashType hash) => hash.xxh3?.Value ?? string.Empty,
                HashTypeEnum.XXH128 => (HashType hash) => hash.xxh128?.Value ?? string.Empty,
                _ => (HashType hash) => string.Empty,
            };
        }

        /// <summary>
        /// Legacy records only carry XXH64, MD5 and SHA1, and any other algorithm yields an empty
        /// string. For MD5 and SHA1 the stored field is returned as it is, including null.
        /// </summary>
        private static Func<Legacy.Hash, string?> GetLegacyHashFunction(HashTypeEnum hashTypeToUse)
        {
            return hashTypeToUse switch
            {
                HashTypeEnum.XXH64 => (Legacy.Hash hash) =>
                {
                    // When a record has neither an XXH64 value nor an XXH64BE value with content,
                    // the big-endian field is returned unchanged, whether it is null, empty or
                    // whitespace.
                    string hashBigEndian = hash.Xx64HashBE;

                    // Fall back to the little endian hash when no big endian hash is set
                    if (string.IsNullOrWhiteSpace(hashBigEndian) && !string.IsNullOrWhiteSpace(hash.Xx64Hash))
                    {
                        hashBigEndian = FenleNex.Win.SharedDependencies.Utilities.Formatting.HashFormatting.ConvertEndianess(hash.Xx64Hash);
                    }

                    return hashBigEndian;
                },
                HashTypeEnum.MD5 => (Legacy.Hash hash) => hash.Md5Hash,
                HashTypeEnum.SHA1 => (Legacy.Hash hash) => hash.Sha1Hash,
                _ => (Legacy.Hash hash) => string.Empty,
            };
        }

        /// <summary>
        /// A fresh snapshot of the settings is built on every call and nothing is cached, so a
        /// settings change is seen by the next caller. Note that bufferSize goes to the constructor
        /// after flushImmediately, which is not the order in which the settings are read.
        /// </summary>
        public static FileIOParameters GetCurrentIOParameters()
        {
            var asyncIORead = OffShootSettings.SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIORead");
            var asyncIOWrite = OffShootSettings.SettingProvider.Instance.GetValue<bool>("IOParametersAsyncIOWrite");
            var bufferCacheRead = OffShootSettings.SettingProvider.Instance.GetValue<bool>("IOParametersReadCache");
            var bufferCacheWrite = OffShootSettings.SettingProvider.Instance.GetValue<bool>("IOParametersWriteCache");
            var flushImmediately = OffShootSettings.SettingProvider.Instance.GetValue<bool>("IOParametersFlushImmediately");
            var readHashing = OffShootSettings.SettingProvider.Instance.GetValue<bool>("HashingReadHashing");
            var writeHashing = OffShootSettings.SettingProvider.Instance.GetValue<bool>("HashingWriteHashing");
            var bufferSize = OffShootSettings.SettingProvider.Instance.GetValue<int>("IOParametersBufferSize");
            var hashType = OffShootSettings.SettingProvider.Instance.GetValue<HashTypeEnum>("HashingHashType");
            return new FileIOParameters(asyncIORead, asyncIOWrite, bufferCacheRead, bufferCacheWrite, flushImmediately, bufferSize, readHashing, writeHashing, hashType, 
                writeFiles: OffShootSettings.SettingProvider.Instance.WriteFiles,
                writeFileAttributes: OffShootSettings.SettingProvider.Instance.WriteFileAttributes);
        }

        /// <summary>
        /// Path.Combine joins the destination with the folder name that WorkFlowHelper builds from
        /// the node's workflow, labels and creation time. If that folder name is an absolute path,
        /// Path.Combine returns it alone and the destination is dropped.
        /// </summary>
        public static string GetDestinationRootFolder(string destination, SourceNode sourceNode)
        {
            // Get the calculated destination root folder.
            var destinationRootFolderName = destination;

            // Get the folder format references in the selected node
            var filenameRef = WorkFlowHelper.GetFolderFormat(sourceNode.WorkFlow, sourceNode.CalculatedLabel, sourceNode.StandardLabel, sourceNode.CreationTime, false);

            // Append the folder name and return the path
            return Path.Combine(destinationRootFolderName, filenameRef);
        }

        /// <summary>
        /// The suffix is always built from the fileName passed in, so the names go "a (2).mov", "a
        /// (3).mov" and the suffixes never nest. Existence is checked only through the caller's
        /// fileExists predicate, so the same logic works for any storage that the predicate can
        /// query.
        /// </summary>
        public static string GetUniqueFileName(string fileName, Func<string, bool> fileExists)
        {
            // Verify that the file does not already exist in the destination. If it does. Append a number to the end
            var auxDestinationPath = fileName;
            int duplicateNumber = 2;
            bool duplicateFileName = false;
            // duplicateFileName is never set, so the loop runs until fileExists returns false.
            // Example: "a.mov" leads to "a (2).mov" and then "a (3).mov".
            while(!duplicateFileName && fileExists(auxDestinationPath))
            {
                // For a bare name such as "a.mov", GetDirectoryName returns an empty string and
                // Path.Combine yields "a (2).mov" with no folder.
                auxDestinationPath = Path.Combine(Path.GetDirectoryName(fileName)!, $"{Path.GetFileNameWithoutExtension(fileName)} ({duplicateNumber++}){Path.GetExtension(fileName)}");
            }

            return auxDestinationPath;
        }

        /// <summary>
        /// Any exception thrown while building the information returns null instead of propagating.
        /// The second FileInformation argument is passed as null.
        /// </summary>
        public static FileInformation? GetFileInformationWithoutSecurity(string fileName)
        {
            try
            {
                return new FileInformation(new FileInfo(fileName), null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A file is classified after transfer by comparing the file on disk with the information
        /// captured for it and with the expected size. A file that is not there gives MISSING. A
        /// modification date 2 s or more away gives MODIFIED, unless the timestamp pattern below
        /// matches, in which case size alone decides. A size difference gives REJECTED; anything
        /// else gives ACCEPTED.
        /// </summary>
        public static PostTransferFileStatus GetPostTransferFileStatus(string fileName, IFileInformation fileInformation, long size, DateTime transferStart, DateTime TransferEnd)
        {
            try
            {
                var file = new FileInfo(fileName);

                if (!file.Exists)
                {
                    return PostTransferFileStatus.MISSING;
                }

                // Check for unmatched modification dates
                if(!IOLogic.AreDatesEqualOnLowAccuracy(file.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc))
                {
                    // Now try to verify if the the CreationTime and UpdateTime are changed in a manner that indicates a network drive experienced a temporary file creation race condition.
                    if(file.LastAccessTimeUtc < file.CreationTimeUtc && file.CreationTimeUtc > transferStart && file.LastAccessTimeUtc < TransferEnd)
                    {
                        // All three conditions must hold: last access earlier than creation,
                        // creation after the transfer started, and last access before it ended.
                        // Example: with a transfer from 10:00 to 10:05, a file created at 10:02
                        // and last accessed at 10:01 matches, so size alone decides; a file
                        // created at 09:59 is MODIFIED.
                        return size != file.Length ? PostTransferFileStatus.REJECTED : PostTransferFileStatus.ACCEPTED;
                    }
                    else
                    {
                        return PostTransferFileStatus.MODIFIED;
                    }
                }

                // When the dates agree within tolerance, only the size separates REJECTED from
                // ACCEPTED.
                if (size != file.Length)
                {
                    return PostTransferFileStatus.REJECTED;
                }

                return PostTransferFileStatus.ACCEPTED;
            }
            catch
            {
                // Any exception raised while inspecting the file is reported as MISSING rather
                // than thrown.
                return PostTransferFileStatus.MISSING;
            }
        }

        /// <summary>
        /// On low end storage, XFER will write the date of file to the 100N Ntfs (100 nano second intervals).
        /// When XFER reads the the date back the value has been truncated, with about a 100N deviation from original value.
        /// On high end storage, XFER will read exact same value that was written originally.
        /// As such we can safely compare dates exceeding 100N tolerance.
        /// Deviation is <10 ticks. Deviation of 20 ticks is used for a small margin, and it is rounded up to 20000000 ticks (2 seconds)
        /// </summary>
        public static bool AreDatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            // Raw Ticks are compared without regard to DateTimeKind, so both values must be in the
            // same zone; the callers in this class convert with ToUniversalTime or use the Utc
            // properties. The test is strict: values 1.9 s apart (19,000,000 ticks) count as
            // equal, while values exactly 2 s apart do not.
            return Math.Abs((dateTime1.Ticks - dateTime2.Ticks)) < 20000000;
        }

        /// <summary>
        /// Determine if the item has passed the black list filter
        /// </summary>
        /// <param name="item">The filename or fullpath of the item</param>
        /// <param name="filters">A list of filters</param>
        /// <param name="testFullPath">Determine if the whole path should be tested with the filter, or just the final name</param>
        internal static bool PassesBlackListFilter(this string item, bool isFile, IReadOnlyList<IBlackList> filters, bool testFullPath = true)
        {
            // With block set to true, any match rejects the item. Full-path testing is the default
            // here, so a blocked folder name anywhere in the path rejects the item. The list of
            // IBlackList converts to a list of IBlackWhiteList through the covariance of
            // IReadOnlyList.
            return PassesFilter(item, true, isFile, filters, testFullPath);
        }

        internal static bool PassesWhiteListFilter(this string item, bool isFile, IReadOnlyList<IWhiteList> filters, bool testFullPath = false)
        {
            // With block set to false, the item passes only if some filter matches. By default
            // only the final name is tested.
            return PassesFilter(item, false, isFile, filters, testFullPath);
        }

        /// <summary>
        /// The outcome starts at block and becomes !block on the first match. Later matches set the
        /// same value and nothing resets it, so the result is block when nothing matches and !block
        /// when anything matches. Example: a blacklist with Extension "tmp", given the file
        /// "clip.tmp", returns false.
        /// </summary>
        internal static bool PassesFilter(this string item, bool block, bool isFile, IReadOnlyList<IBlackWhiteList> filters, bool testFullPath)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                throw new ArgumentException($"The provided file is null or empty");
            }

            if (filters == null)
            {
                throw new ArgumentNullException($"The provided filter list is null");
            }

            bool passed = block;

            // Full-path mode splits on the platform separator and drops empty parts, so
            // "C:\Media\clip.mov" gives "C:", "Media" and "clip.mov". Name-only mode keeps the
            // text after the last separator; with no separator, LastIndexOf returns -1 and the
            // whole string is kept.
            var itemList = testFullPath ? item.Split(System.IO.Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries) : new string[] { item.Substring(item.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1) };

            foreach (var filterItem in filters)
            {
                // FolderName filters apply only to folders, FileName and Extension filters only to
                // files, and the two wildcard kinds to both. In full-path mode every part is
                // tested, so a FileName filter on a file can also match one of its parent folder
                // names.
                if (filterItem is FolderName && !isFile)
                {
                    foreach (var itemToTest in itemList)
                    {
                        if (itemToTest.Equals(filterItem.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passed = !block;
                        }
                    }
                }

                if (filterItem is FileName && isFile)
                {
                    foreach (var itemToTest in itemList)
                    {
                        if (itemToTest.Equals(filterItem.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passed = !block;
                        }
                    }
                }

                // Extension matching is a case-insensitive EndsWith, not a comparison of the part
                // after the dot, so an Extension value of "mov" matches "clip.MOV" and also
                // "remov".
                if (filterItem is Extension && isFile)
                {
                    foreach (var itemToTest in itemList)
                    {
                        if (itemToTest.EndsWith(filterItem.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passed = !block;
                        }
                    }
                }
                else if (filterItem is WildCardStart)
                {
                    // WildCardStart is a case-insensitive StartsWith on each tested part, so a
                    // value of "._" matches "._clip.mov".
                    foreach (var itemToTest in itemList)
                    {
                        if (itemToTest.StartsWith(filterItem.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passed = !block;
                        }
                    }
                }
                else if (filterItem is WildCardEnd)
                {
                    foreach (var itemToTest in itemList)
                    {
                        if (itemToTest.EndsWith(filterItem.Value, StringComparison.InvariantCultureIgnoreCase))
                        {
                            passed = !block;
                        }
                    }
                }
            }

            return passed;
        }

        /// <summary>
        /// For one source item, one result is produced per destination. Item2 slots 0 to 3 belong
        /// to the source: slot 0 is the copy read, slot 1 its hash, slot 2 a further read of the
        /// source, and slot 3 the hash that is compared with slot 1. Next come
        /// sourceLegacyChecksumCount legacy source hashes. Each destination then takes a group of 4
        /// + destinationLegacyChecksumCount slots, starting with its write result. An array of one
        /// slot holds only the copy result.
        /// </summary>
        public static IProcessResult[] ProcessIThreadProcessResults(Tuple<IProcess, IThreadProcessResult[]> processWithResults, HashTypeEnum hashType, int sourceLegacyChecksumCount, int destinationLegacyChecksumCount)
        {
            int sourceOffset = 0;
            int destinationOffset = 0;
            int destinationNumber = 1;
            // With a single slot there are no groups, so the offsets stay 0 and one entry is
            // returned.
            if (processWithResults.Item2.Length > 1)
            {
                // The value 4 counts source slots 0 to 3, and each offset adds its legacy hashes.
                // Example: 2 destinations with 1 legacy hash on each side give 5 + 2 × 5 = 15
                // slots, with sourceOffset 5, destinationOffset 5 and destinationNumber (15 − 5) /
                // 5 = 2.
                var zero = 4;
                sourceOffset = zero + sourceLegacyChecksumCount;
                destinationOffset = zero + destinationLegacyChecksumCount;
                destinationNumber = (processWithResults.Item2.Length - sourceOffset)/destinationOffset;
            }
            // There is one entry per destination, in slot order. An entry stays null where its
            // destination was skipped or where its group had no matching result.
            IProcessResult[] result = new IProcessResult[destinationNumber];
            // This is the hash already on the ProcessFile, such as one reused from a manifest. It
            // is carried into every HashValues record built below.
            string sourceHashMismatch = null;
            string sourceWriteHash = null;
            string sourceReadHash = null;
            string destinationHash_CopySource = null;
            string destinationHash_CopyFile = null;
            string destinationHash_VerificationSource = null;
            string[] legacySourceHashes = null;
            string destination = null;
            string message = string.Empty;
            // numError stays -1 until a GetFailureReasonByException call writes it.
            int numError = -1;
            int resultCounter = 0;

            try
            {
                if (processWithResults.Item2[0] is FileProcessResult)
                {
                    sourceHashMismatch = ((ProcessFile)processWithResults.Item1).Hash;

                    // When the source read failed, every destination is reported as failed with
                    // the source failure's byte count and reason, and the reason is mapped with
                    // onSource set to true.
                    if (processWithResults.Item2[0] is FileProcessFailure fpF)
                    {
                        // All but the first element are Failures and should be added as such
                        if (processWithResults.Item2.Length == 1)
                        {
                            result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpF.Target, fpF.BytesProcessed, GetFailureReasonByException(fpF.Exception, true, out message, out numError, fpF.Target), true, message, numError);
                            return result;
                        }
                        else
                        {
                            // i runs from sourceOffset up to Length − destinationOffset in steps
                            // of destinationOffset, visiting the first slot of each destination
                            // group. With 12 slots and no legacy hashes, i takes the values 4 and
                            // 8.
                            for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                            {
                                if (processWithResults.Item2[i] is FileProcessResult fpR)
                                {
                                    result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpR.Target, fpF.BytesProcessed, GetFailureReasonByException(fpF.Exception, true, out message, out numError, fpF.Target), true, message, numError);
                                }
                                // The counter advances even when slot i is not a
                                // FileProcessResult, which keeps each entry aligned with its
                                // destination.
                                resultCounter++;
                            }
                            return result;
                        }
                    }
                    else if (processWithResults.Item2[0] is FileProcessSucces fpS)
                    {
                        if (processWithResults.Item2.Length == 1)
                        {
                            result[resultCounter] = new CopyFileResultSucces(((ProcessFile)processWithResults.Item1).FileInformation, fpS.Target, fpS.BytesProcessed);
                            return result;
                        }
                        else
                        {
                            // Slot 1 holds the hash of the source read. The checks below compare
                            // it with slot 3 and with each destination's hashes.
                            if (processWithResults.Item2[1] is HashProcessResult hpR)
                            {
                                // This file has a valid source hash
                                sourceReadHash = hpR.Hash;
                            }

                            // A failed source hash with any message other than "error on producer"
                            // fails every destination with CHECKPOINTFAILED_MHL. A failure with
                            // exactly that message is passed over, and processing continues with
                            // the slot 3 checks.
                            if (processWithResults.Item2[1] is HashProcessFailure hpF1 && !hpF1.Message.Equals("error on producer"))
                            {
                                for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                                {
                                    if(processWithResults.Item2[i] is FileProcessResult fpT)
                                    {
                                        destination = fpT.Target;
                                    }
                                    // In the whole-operation failure loops, the destination hash
                                    // is read from slot i + 2. Because destination and the hash
                                    // are not reset per group, a group whose slot does not match
                                    // keeps the previous group's values.
                                    if(processWithResults.Item2[i + 2] is HashProcessResult hpR1)
                                    {
                                        destinationHash_CopyFile = hpR1.Hash;
                                    }

                                    result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, destination, fpS.BytesProcessed, CopyFileFailureReason.CHECKPOINTFAILED_MHL, true, "Failed verification - Inconsistent Source read detected. (MHL checksum mismatch)", numError)
                                    {
                                        HashValues = new Hash.HashValues(hashType, sourceHashMismatch, sourceReadHash, null, destinationHash_VerificationSource, destinationHash_CopyFile),
                                    };

                                    resultCounter++;
                                }
                                return result;
                            }

                            // The branch order matters: a successful hash on slot 3 means the slot
                            // 2 and failed-slot-3 checks are skipped, even when slot 2 holds a
                            // failure.
                            if (processWithResults.Item2[3] is HashProcessSucces hpS)
                            {
                                // This file has a valid source read and source write hash.
                                destinationHash_VerificationSource = hpS.Hash;
                                // An equal hash on both reads falls through to the per-destination
                                // comparison below, as do reads cut short by the transfer limit.
                                if (sourceReadHash == destinationHash_VerificationSource || processWithResults.Item2.Any(threadResult => threadResult is FileProcessFailure { Exception: TransferLimitException }))
                                {
                                    // do nothing
                                }
                                else
                                {
                                    // Add an error for every copy to in this operation to make it consistent. Particularly for GUI updates and reports.
                                    for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                                    {
                                        if (processWithResults.Item2[i] is FileProcessResult fpT)
                                        {
                                            destination = fpT.Target;
                                        }
                                        if (processWithResults.Item2[i + 2] is HashProcessResult hpR1)
                                        {
                                            destinationHash_CopyFile = hpR1.Hash;
                                        }

                                        result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, destination, fpS.BytesProcessed, CopyFileFailureReason.CHECKPOINTFAILED_HW, true, "Failed verification - Inconsistent Source reads detected.", numError)
                                        {
                                            HashValues = new Hash.HashValues(hashType, sourceHashMismatch, sourceReadHash, null, destinationHash_VerificationSource, destinationHash_CopyFile),
                                        };
                                        
                                        resultCounter++;
                                    }
                                    return result;
                                }
                            }
                            // Check if Source slow reads fail overall
                            else if(processWithResults.Item2[2] is FileProcessFailure fpF2)
                            {
                                // When the further source read on slot 2 failed, every destination
                                // gets that read's reason and byte count, mapped with onSource set
                                // to true.
                                for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                                {
                                    if (processWithResults.Item2[i] is FileProcessResult fpT)
                                    {
                                        destination = fpT.Target;
                                    }
                                    if (processWithResults.Item2[i + 2] is HashProcessResult hpR1)
                                    {
                                        destinationHash_CopyFile = hpR1.Hash;
                                    }

                                    result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, destination, fpF2.BytesProcessed, GetFailureReasonByException(fpF2.Exception, true, out message, out numError, fpF2.Target), true, message, numError)
                                    {
                                        HashValues = new Hash.HashValues(hashType, sourceHashMismatch, sourceReadHash, null, destinationHash_VerificationSource, destinationHash_CopyFile),
                                    };

                                    resultCounter++;
                                }
                                return result;
                            }
                            else if (processWithResults.Item2[3] is HashProcessFailure hF)
                            {
                                // Check For VerificationSourceChecksumError
                                for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                                {
                                    if (processWithResults.Item2[i] is FileProcessResult fpT)
                                    {
                                        destination = fpT.Target;
                                    }
                                    if (processWithResults.Item2[i + 2] is HashProcessResult hpR1)
                                    {
                                        destinationHash_CopyFile = hpR1.Hash;
                                    }

                                    // A failed hash on slot 3 is handled like a disagreement
                                    // between the two source reads: every destination gets
                                    // CHECKPOINTFAILED_HW with the copy read's byte count.
                                    result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, destination, fpS.BytesProcessed, CopyFileFailureReason.CHECKPOINTFAILED_HW, true, "Failed verification - Inconsistent Source read detected.", numError)
                                    {
                                        HashValues = new Hash.HashValues(hashType, sourceHashMismatch, sourceReadHash, null, destinationHash_VerificationSource, destinationHash_CopyFile),
                                    };

                                    resultCounter++;
                                }
                                return result;
                            }

                            // The legacy source hashes sit right after the four source slots, at 4
                            // + b. A slot that is not a successful hash leaves null at that index.
                            if (sourceLegacyChecksumCount > 0)
                            {
                                legacySourceHashes = new string[sourceLegacyChecksumCount];
                                for (int b = 0; b < sourceLegacyChecksumCount; b++)
                                {
                                    if (processWithResults.Item2[b + 4] is HashProcessSucces hpS1)
                                    {
                                        legacySourceHashes[b] = hpS1.Hash;
                                    }
                                }
                            }

                            // This is the main per-destination pass. Slot i holds the write
                            // result, slot i + 1 the destination's copy-source hash, slot i + 3
                            // its copy-file hash, and slots from i + 4 its legacy hashes. Slot i +
                            // 2 is only checked for a hash failure.
                            for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                            {
                                // Both hashes are reset for each destination, so no value carries
                                // over from one destination to the next.
                                destinationHash_CopySource = null;
                                destinationHash_CopyFile = null;
                                // The array is cleared only when the source gave no legacy hashes.
                                // Otherwise the source array is kept, and each destination below
                                // fills its own array.
                                if (sourceLegacyChecksumCount == 0)
                                {
                                    legacySourceHashes = null;
                                }

                                if (processWithResults.Item2[i] is FileProcessResult fpT)
                                {
                                    destination = fpT.Target;
                                    if (processWithResults.Item2[i + 1] is HashProcessResult hpR2)
                                    {
                                        destinationHash_CopySource = hpR2.Hash;
                                    }
                                    if (processWithResults.Item2[i + 3] is HashProcessResult hpR1)
                                    {
                                        destinationHash_CopyFile = hpR1.Hash;
                                    }

                                    var legacyHashes = legacySourceHashes;
                                    if (destinationLegacyChecksumCount > 0)
                                    {
                                        // Each destination gets its own copy of the source's
                                        // values, so every HashValues built below refers to its own.
                                        legacyHashes = legacySourceHashes?.Clone() as string[] ?? new string[destinationLegacyChecksumCount];
                                        // The destination's legacy hashes overwrite the copied
                                        // values index by index. A slot that is not a successful
                                        // hash keeps the source value at that index, or null.
                                        for (int b = 0; b < destinationLegacyChecksumCount; b++)
                                        {
                                            if (processWithResults.Item2[i + 4 + b] is HashProcessSucces hpS2)
                                            {
                                                legacyHashes[b] = hpS2.Hash;
                                            }
                                        }
                                    }

                                    // The record is built once per destination and attached to
                                    // whichever result is chosen below.
                                    var hashResult = new Hash.HashValues(hashType, sourceHashMismatch, sourceReadHash, destinationHash_CopySource, destinationHash_VerificationSource, destinationHash_CopyFile, legacyHashes);

                                    // A destination whose write failed (at the transfer limit, say)
                                    // reports its own failure.
                                    if (processWithResults.Item2[i] is FileProcessFailure fpF1)
                                    {
                                        result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpF1.Target, fpS.BytesProcessed, GetFailureReasonByException(fpF1.Exception, false, out message, out numError, fpF1.Target), false, message, numError)
                                        {
                                            HashValues = hashResult,
                                        };
                                    }
                                    else if (processWithResults.Item2[i] is FileProcessSucces fpS1)
                                    {
                                        // The checks run in a fixed order and the first one that
                                        // applies wins: skipped gives a null entry; differing byte
                                        // counts give a size failure; a failure on slot i + 1
                                        // gives the reason from its exception; a hash failure on
                                        // slot i + 2 gives VERIFICATIONFAILED; matching hashes
                                        // give success; anything else is a checksum failure.
                                        if (fpS1.Skipped)
                                        {
                                            result[resultCounter] = null;
                                        }                                
                                        else if (fpS.BytesProcessed != fpS1.BytesProcessed)
                                        {
                                            // The smaller byte count is reported: if the source
                                            // read 1,000 bytes and the destination wrote 900, the
                                            // failure records 900.
                                            result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, Math.Min(fpS.BytesProcessed, fpS1.BytesProcessed), CopyFileFailureReason.VERIFICATIONFAILED, false, "Verification Failed - Inconsistent file size detected on destination", -1)
                                            {
                                                HashValues = hashResult,
                                            };
                                        }
                                        else if (processWithResults.Item2[i + 1] is FileProcessFailure fpF3)
                                        {
                                            result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, fpS1.BytesProcessed, GetFailureReasonByException(fpF3.Exception, false, out message, out numError, fpF3.Target), false, message, numError)
                                            {
                                                HashValues = hashResult,
                                            };
                                        }
                                        else if (processWithResults.Item2[i + 2] is HashProcessFailure hpF2)
                                        {
                                            // When the hash failure carries an exception, its own
                                            // message is reported; without one, the message is
                                            // empty.
                                            if (hpF2.Exception != null)
                                            {
                                                result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, fpS.BytesProcessed, CopyFileFailureReason.VERIFICATIONFAILED, false, hpF2.Message, -1)
                                                {
                                                    HashValues = hashResult,
                                                };
                                            }
                                            else
                                            {
                                                result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, fpS.BytesProcessed, CopyFileFailureReason.VERIFICATIONFAILED, false, "", -1)
                                                {
                                                    HashValues = hashResult,
                                                };                                            
                                            }
                                        }
                                        else if (sourceReadHash == destinationHash_CopyFile || (sourceReadHash == destinationHash_CopySource && destinationHash_CopyFile == null || destinationHash_CopySource == null && destinationHash_CopyFile == null))
                                        {
                                            // Success needs one of three cases: the read hash
                                            // equals the copy-file hash; or the read hash equals
                                            // the copy-source hash and there is no copy-file hash;
                                            // or neither destination hash exists. && binds tighter
                                            // than ||, so the inner parentheses hold the last two
                                            // cases. Example: read "ab", copy-file null and
                                            // copy-source "ab" succeed, while a copy-file hash of
                                            // "cd" fails.
                                            result[resultCounter] = new CopyFileResultSucces(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, fpS.BytesProcessed)
                                            {
                                                HashValues = hashResult
                                            };
                                        }
                                        else
                                        {
                                            result[resultCounter] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS1.Target, fpS.BytesProcessed, CopyFileFailureReason.VERIFICATIONFAILED, false, "Verification Failed - Inconsistent Destination checksum detected", -1)
                                            {
                                                HashValues = hashResult,
                                            };
                                        }
                                    }
                                }
                                // The counter advances once per group whatever happened, including
                                // groups whose slot i is not a FileProcessResult; those entries
                                // stay null.
                                resultCounter++;
                            }
                        }
                    }
                }
                else if (processWithResults.Item2[0] is FolderProcessSucces fS)
                {
                    // A folder with a single slot has one destination, so a single success is
                    // returned.
                    if (processWithResults.Item2.Length == 1)
                    {
                        result[resultCounter] = new CopyDirectoryResultSucces(((ProcessFolder)processWithResults.Item1).DirectoryInformation, fS.Target);
                        return result;
                    }
                    else
                    {
                        // Folder groups use the same offsets as file groups, and only the first
                        // slot of each group is read.
                        for (int i = sourceOffset; i <= processWithResults.Item2.Length - destinationOffset; i = i + destinationOffset)
                        {
                            if (processWithResults.Item2[i] is FolderProcessSucces fP)
                            {
                                if (fP.Skipped)
                                {
                                    result[resultCounter] = null;
                                }
                                else
                                {
                                    // The success reports the target of this destination's entry.
                                    result[resultCounter] = new CopyDirectoryResultSucces(((ProcessFolder)processWithResults.Item1).DirectoryInformation, fP.Target);
                                }
                            }
                            else if (processWithResults.Item2[i] is FolderProcessFailure fpFF)
                            {
                                // Folder failures are always OTHER, with the message and HResult
                                // taken from the failure's exception.
                                result[resultCounter] = new CopyDirectoryResultFailure(((ProcessFolder)processWithResults.Item1).DirectoryInformation, fpFF.Target, CopyDirectoryFailureReason.OTHER, fpFF.Exception.Message, fpFF.Exception.HResult);
                            }
                            resultCounter++;
                        }
                    }
                }
                else if (processWithResults.Item2[0] is FolderProcessFailure ff)
                {
                    // A folder failure on slot 0 fills only the first entry; with several
                    // destinations, the other entries stay null.
                    result[resultCounter] = new CopyDirectoryResultFailure(((ProcessFolder)processWithResults.Item1).DirectoryInformation, ff.Target, CopyDirectoryFailureReason.OTHER, ff.Exception.Message, ff.Exception.HResult);
                    return result;
                }
            }
            catch (NullReferenceException nullReferenceException)
            {
                // On a NullReferenceException, every slot's ToString text, or "null", is sent as a
                // Sentry breadcrumb. The exception is then captured and rethrown with throw, which
                // keeps its stack.
                Dictionary<string, string> data = new Dictionary<string, string>();
                for(int i = 0; i < processWithResults.Item2.Length; i++)
                {
                    if(processWithResults.Item2[i] == null)
                    {
                        data.Add(i.ToString(), "null");
                    }
                    else
                    {
                        data.Add(i.ToString(), processWithResults.Item2[i].ToString());
                    }                    
                }
                Sentry.SentrySdk.AddBreadcrumb("NullReferenceException in ProcessIThreadProcessResults", "c", null, data, Sentry.BreadcrumbLevel.Info);
                Sentry.SentrySdk.CaptureException(nullReferenceException);
                throw;
            }
            // This return is reached after the file destination loop, after a folder with several
            // destinations, or when slot 0 matched none of the shapes, in which case every entry
            // is null.
            return result;
        }


        /// <summary>
        /// An exception is mapped to a copy failure reason by looking only at the innermost
        /// exception, and message and errorNumber are filled where a branch sets them. onSource
        /// matters only for the "Could not find file" case, and filePath is used to tell a missing
        /// file from an unreachable drive or share. A null exception gives UnhandledException with
        /// an empty message and -1.
        /// </summary>
        public static CopyFileFailureReason GetFailureReasonByException(Exception exceptionTree, bool onSource, out string message, out int errorNumber, string filePath)
        {
            message = string.Empty;
            errorNumber = -1;

            if (exceptionTree == null)
            {
                return CopyFileFailureReason.UnhandledException;
            }
            // Following InnerException to the end means a wrapping exception is classified by the
            // exception at the bottom of its chain.
            var clonedTree = exceptionTree;
            while(clonedTree.InnerException != null)
            {
                clonedTree = clonedTree.InnerException;
            }

            if(clonedTree is TransferLimitException)
            {
                message = clonedTree.Message;
                return CopyFileFailureReason.LIMITED;
            }
            else if (clonedTree is OperationCanceledException)
            {
                message = clonedTree.Message;
                errorNumber = clonedTree.HResult;

                return CopyFileFailureReason.CANCELED;
            }
            else if (clonedTree is ArgumentException)
            {
                // ArgumentException sets a message but leaves errorNumber at -1.
                message = clonedTree.Message;

                return CopyFileFailureReason.AccessUnknown;
            }
            else if (clonedTree is FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so this branch must stay above
                // the IOException branch; otherwise these exceptions would be classified by error
                // code.
                message = clonedTree.Message;
                errorNumber = clonedTree.HResult;

                if(!string.IsNullOrEmpty(filePath))
                {
                    // The root, such as "D:\" or "\\server\share", has its trailing backslash
                    // trimmed and is then tested. If the root is gone, the cause is
                    // NetworkDisconnect; if it is still there, only the file is missing. A
                    // relative path has an empty root, for which Directory.Exists returns false,
                    // so it also gives NetworkDisconnect.
                    if (!Directory.Exists(Path.GetPathRoot(filePath)?.TrimEnd('\\')))
                    {
                        return CopyFileFailureReason.NetworkDisconnect;
                    }

                    return CopyFileFailureReason.FILENOTFOUND;
                }
                
                return CopyFileFailureReason.FILENOTFOUND;
            }
            else if (clonedTree is S3Exception)
            {
                message = clonedTree.Message;
                errorNumber = clonedTree.HResult;
                return CopyFileFailureReason.UnhandledException;
            }
            else if (clonedTree is IOException ioe)
            {
                // For an HRESULT that wraps a Win32 code, the low 16 bits hold that code:
                // 0x80070020 & 0xFFFF = 0x20 = 32, which maps to ProcessLock with the message
                // "Error 32: …".
                var win32ErrorCode = ioe.HResult & 0xFFFF;
                message = $"Error {win32ErrorCode}: {ioe.Message}";
                errorNumber = (int)win32ErrorCode;

                if (win32ErrorCode == 32)
                {
                    return CopyFileFailureReason.ProcessLock;
                }
                // This is a special case for the ExceptionCode 2 that applies here but should not be used as a general method in lieu of the rest of this function.
                else if (win32ErrorCode == 2 && ioe.Message.StartsWith("Could not find file"))
                {
                    // On the source, a missing file is FILENOTFOUND; on a destination, the same
                    // error is reported as NetworkDisconnect.
                    if (onSource)
                    {
                        return CopyFileFailureReason.FILENOTFOUND;
                    }
                    else
                    {
                        return CopyFileFailureReason.NetworkDisconnect;
                    }
                }

                // Code 1392 maps to DiskWriteError here, but to ChecksumError in the verification
                // overload.
                if (win32ErrorCode == 1392)
                {
                    return CopyFileFailureReason.DiskWriteError;
                }
                // Codes in the list go through the same root test as FileNotFoundException.
                // Without a filePath there is no root to test, so NetworkDisconnect is assumed.
                if (DEVICENOTREADY_ERRORCODES.Contains(win32ErrorCode))
                {
                    // If these Error Codes are found, execute additional logic to determine if it is NetworkDisconnection or if the Drive or Directory has become unavailable
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        if (!Directory.Exists(Path.GetPathRoot(filePath)?.TrimEnd('\\')))
                        {
                            return CopyFileFailureReason.NetworkDisconnect;
                        }

                        return CopyFileFailureReason.FILENOTFOUND;
                    }

                    return CopyFileFailureReason.NetworkDisconnect;
                }
                else
                {
                    // Any other IO code becomes OTHER, with the message and number already set
                    // above.
                    return CopyFileFailureReason.OTHER;
                }
            }

            // An exception that matches none of the kinds above becomes UnhandledException,
            // carrying its own message and HResult.
            message = clonedTree.Message;
            errorNumber = clonedTree.HResult;
            return CopyFileFailureReason.UnhandledException;
        }

        /// <summary>
        /// A new algorithm instance is returned on every call, and the caller owns it. NONE gives
        /// null, which CalculateHash treats as no hashing. C4 is computed with SHA-512 and
        /// formatted by DigestHash. Any value not listed falls back to MD5.
        /// </summary>
        public static HashAlgorithm GetHashAlgoritm(HashTypeEnum hashType)
        {
            switch (hashType)
            {
                case HashTypeEnum.NONE:
                    return null;
                case HashTypeEnum.MD5:
                    return MD5.Create();
                case HashTypeEnum.SHA1:
                    return SHA1.Create();
                case HashTypeEnum.XXH64:
                    return Logic.XXH64.Create();
                case HashTypeEnum.C4:
                    return SHA512.Create();
                case HashTypeEnum.XXH3:
                    return Logic.XXH3.Create();
                case HashTypeEnum.XXH128:
                    return Logic.XXH128.Create();
                default:
                    return MD5.Create();
            }
        }

        /// <summary>
        /// The first bytesRead bytes of dataBuffer are fed to the algorithm, and the count that
        /// TransformBlock reports is returned; the null output buffer means no copy of the input is
        /// made. The final call hashes zero bytes, so every chunk must go through a non-final call
        /// first, and after it algorithm.Hash is ready for DigestHash. A null algorithm makes every
        /// call do nothing and return 0.
        /// </summary>
        public static int CalculateHash(HashAlgorithm algorithm, byte[] dataBuffer, int bytesRead, bool finalBlock)
        {
            if (algorithm != null)
            {
                if (finalBlock)
                {
                    algorithm.TransformFinalBlock(dataBuffer, 0, 0);
                    return 0;
                }
                else
                {
                    return algorithm.TransformBlock(dataBuffer, 0, bytesRead, null, 0);
                }
            }
            return 0;
        }

        /// <summary>
        /// This must come after the final CalculateHash call, because it reads algoritm.Hash. Hex
        /// digests: BitConverter gives "AB-01", and removing the dashes and lower-casing gives
        /// "ab01". C4: "c4" plus the Base58 form of the 64-byte SHA-512 digest, padded on the left
        /// with '1' to 88 characters, 90 in all. For NONE or an unlisted value the algorithm is not
        /// touched, so it may be null.
        /// </summary>
        public static string DigestHash(HashAlgorithm algoritm, HashTypeEnum hashType)
        {
            switch (hashType)
            {
                case HashTypeEnum.MD5:
                case HashTypeEnum.SHA1:
                case HashTypeEnum.XXH64:
                case HashTypeEnum.XXH3:
                case HashTypeEnum.XXH128:
                    return BitConverter.ToString(algoritm.Hash).Replace("-", string.Empty).ToLower();
                case HashTypeEnum.C4:
                    return "c4" + NokitaKaze.Base58Check.Base58CheckEncoding.EncodePlain(algoritm.Hash).PadLeft(88, '1');
                case HashTypeEnum.NONE:
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only file and verification processes carry a size. Any other kind, such as a folder,
        /// gets -1.
        /// </summary>
        public static int GetOptimalBufferSize(IProcess process, BufferSizeRules rules)
        {
            if (process is ProcessFile pF)
            {
                return rules.GetOptimalBufferSize(pF.FileInformation.Size);
            }
            else if (process is ProcessVerify pV)
            {
                return rules.GetOptimalBufferSize(pV.FileInformation.Size);
            }
            // Should not occur (Manual verification is always pV)
            return -1;
        }

        /// <summary>
        /// The rules come from a JSON setting; an empty setting, or one that fails to parse, falls
        /// back to the built-in table. useCache always overrides whatever the JSON held. A JSON
        /// literal null deserializes to null, the UseCache assignment then throws, and that case
        /// also ends in the fallback.
        /// </summary>
        public static BufferSizeRules GetBufferSizeRules(bool useCache)
        {
            var rawResult = OffShootSettings.SettingProvider.Instance.GetValue<string>("BufferSizeRules");
            if (!string.IsNullOrEmpty(rawResult))
            {
                try
                {
                    var returnVal = JsonConvert.DeserializeObject<BufferSizeRules>(rawResult);
                    returnVal.UseCache = useCache;
                    return returnVal;
                }
                catch
                {
                    _logger.Error("Error parsing BufferSizeRules");
                }
            }

            return GetDefaultBufferSizeRules(useCache);
        }

        /// <summary>
        /// Each entry pairs a size with a buffer size, where 1024 * 1024 is 1,048,576. The cached
        /// table stops at 8 MiB → 4 MiB, while the uncached one keeps doubling up to 64 MiB → 32
        /// MiB. The L suffix makes the key arithmetic long. BufferSizeRules decides how an entry is
        /// picked for a given file size.
        /// </summary>
        private static BufferSizeRules GetDefaultBufferSizeRules(bool useCache)
        {
            return new BufferSizeRules(useCache)
            {
                CacheRules =
                {
                    { 0, 1024 * 1024 },
                    { 4 * 1024L * 1024, 2 * 1024 * 1024 },
                    { 8 * 1024L * 1024, 4 * 1024 * 1024 },
                },
                NoCacheRules =
                {
                    { 0, 1024 * 1024 },
                    { 4 * 1024L * 1024, 2 * 1024 * 1024 },
                    { 8 * 1024L * 1024, 4 * 1024 * 1024 },
                    { 16 * 1024L * 1024, 8 * 1024 * 1024 },
                    { 32 * 1024L * 1024, 16 * 1024 * 1024 },
                    { 64 * 1024L * 1024, 32 * 1024 * 1024 },
                },
            };
        }

        /// <summary>
        /// FileInformation is filled from the file at FileName. On any exception, the error is
        /// logged at debug level and FileInformation keeps its previous value. Call this before
        /// FileExistsAndNotModified, which reads that value.
        /// </summary>
        public static void AddFileInformationToProcessVerify(ProcessVerify process)
        {
            try
            {
                var fileInfo = new FileInfo(process.FileName);
                process.FileInformation = new FileInformation(fileInfo, null);
            }
            catch (Exception e)
            {
                _logger.Debug($"Exception occured on FileExistsAndNotModified check. Error: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the captured information says the file exists and its write time
        /// is within two seconds of ExpectedModificationDate. Any exception, including one from a
        /// FileInformation that was never set, gives false.
        /// </summary>
        public static bool FileExistsAndNotModified(ProcessVerify process)
        {
            // Is file missing or changed date has been changed
            try
            {
                return process.FileInformation.Exists && AreDatesEqualOnLowAccuracy(process.FileInformation.LastWriteTimeUtc, process.ExpectedModificationDate);
            }
            catch (Exception e)
            {
                _logger.Debug($"Exception occured on FileExistsAndNotModified check. Error: {e.Message}");
                return false;
            }            
        }

        /// <summary>
        /// One verification result is built for a ProcessVerify, where slot 0 holds the read and
        /// slot 1 its hash. The result is null when slot 0 is not a file result.
        /// </summary>
        public static IProcessResult ProcessVerificationProcessResult(Tuple<IProcess, IThreadProcessResult[]> processWithResults)
        {
            IProcessResult result = null;
            string message = string.Empty;

            if (processWithResults.Item2[0] is FileProcessResult)
            {
                if (processWithResults.Item2[0] is FileProcessFailure ff)
                {
                    // A failure with an exception takes its reason from the verification overload
                    // of GetFailureReasonByException. A failure without an exception becomes
                    // OTHER, with the failure's own message.
                    if(ff.Exception != null)
                    {
                        result = new VerificationResultFailure(GetFailureReasonByException(ff.Exception, out message), message)
                        {
                            Source = ff.Target,
                            Extension = ((ProcessVerify)processWithResults.Item1).Extension,
                            BytesProcessed = ff.BytesProcessed,
                            ExpectedFileSize = ((ProcessVerify)processWithResults.Item1).ExpectedFileSize,
                            HashType = ((ProcessVerify)processWithResults.Item1).HashType,
                            ExpectedHash = ((ProcessVerify)processWithResults.Item1).ExpectedHash,
                        };
                    }
                    else
                    {
                        result = new VerificationResultFailure(VerificationFailureReason.OTHER, ff.Message)
                        {
                            Source = ff.Target,
                            Extension = ((ProcessVerify)processWithResults.Item1).Extension,
                            BytesProcessed = ff.BytesProcessed,
                            ExpectedFileSize = ((ProcessVerify)processWithResults.Item1).ExpectedFileSize,
                            HashType = ((ProcessVerify)processWithResults.Item1).HashType,
                            ExpectedHash = ((ProcessVerify)processWithResults.Item1).ExpectedHash,
                        };
                    }
                }
                else
                {
                    var s = (FileProcessSucces)processWithResults.Item2[0];
                    var hashResult = processWithResults.Item2[1] as HashProcessResult;
                    // Slot 1 holds the hash of the verification read. A hash that differs from
                    // the expected one fails the file; a file with no expected hash (listed in no
                    // manifest) has nothing to differ from. A read that gave no hash fails as
                    // OTHER, and any other result is cast to HashProcessSucces.
                    var hashMismatch = !string.IsNullOrEmpty(hashResult?.Hash) && !string.IsNullOrEmpty(((ProcessVerify)processWithResults.Item1).ExpectedHash)
                        && !string.Equals(hashResult.Hash, ((ProcessVerify)processWithResults.Item1).ExpectedHash, StringComparison.OrdinalIgnoreCase);
                    if (hashMismatch || processWithResults.Item2[1] is HashProcessFailure)
                    {
                        // The reason is HASH_MISMATCH when the hashes differ, and OTHER for a
                        // failed hash. The message is the hash failure's message, or empty. The
                        // dates are read from FileInformation, which must be set by this point.
                        result = new VerificationResultFailure(hashMismatch ? VerificationFailureReason.HASH_MISMATCH : VerificationFailureReason.OTHER, (hashResult as HashProcessFailure)?.Message ?? string.Empty)
                        {
                            Source = s.Target,
                            Extension = ((ProcessVerify)processWithResults.Item1).Extension,
                            BytesProcessed = s.BytesProcessed,
                            ExpectedFileSize = ((ProcessVerify)processWithResults.Item1).ExpectedFileSize,
                            Hash = hashResult?.Hash,
                            HashType = ((ProcessVerify)processWithResults.Item1).HashType,
                            ExpectedHash = ((ProcessVerify)processWithResults.Item1).ExpectedHash,
                            CreationDate = ((ProcessVerify)processWithResults.Item1).FileInformation.CreationTimeUtc,
                            ModificationDate = ((ProcessVerify)processWithResults.Item1).FileInformation.LastWriteTimeUtc,
                        };
                    }
                    else
                    {
                        // Only the failure records set Extension and BytesProcessed; the success
                        // record leaves them out.
                        result = new VerificationResultSucces("")
                        {
                            Source = ((FileProcessSucces)processWithResults.Item2[0]).Target,
                            ExpectedFileSize = ((ProcessVerify)processWithResults.Item1).ExpectedFileSize,
                            Hash = ((HashProcessSucces)processWithResults.Item2[1]).Hash,
                            HashType = ((ProcessVerify)processWithResults.Item1).HashType,
                            ExpectedHash = ((ProcessVerify)processWithResults.Item1).ExpectedHash,
                            CreationDate = ((ProcessVerify)processWithResults.Item1).FileInformation.CreationTimeUtc,
                            ModificationDate = ((ProcessVerify)processWithResults.Item1).FileInformation.LastWriteTimeUtc,
                        };
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A repair writes to one destination, so the array always has one entry. No hashes are
        /// compared here: only the byte counts decide between success and failure.
        /// </summary>
        public static IProcessResult[] ProcessRepairProcessResult(Tuple<IProcess, IThreadProcessResult[]> processWithResults)
        {
            IProcessResult[] result = new IProcessResult[1];
            string message = string.Empty;
            int numErr = -1;
            if (processWithResults.Item2[0] is FileProcessResult)
            {
                if (processWithResults.Item2[0] is FileProcessFailure fpF)
                {
                    var destination = string.Empty;
                    // In a repair, slot 4 holds the destination result: the copy's four source
                    // slots come first. Slots 1 to 3 are not read here.
                    if (processWithResults.Item2[4] is FileProcessResult fpR)
                    {
                        destination = fpR.Target;
                    }

                    // The source's failure is reported with its own reason, mapped with onSource
                    // set to true. The target is the one from slot 4 if present, otherwise empty.
                    result[0] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, destination, fpF.BytesProcessed, GetFailureReasonByException(fpF.Exception, true, out message, out numErr, fpF.Target), true, message, numErr);
                    return result;
                }
                else
                {
                    var source = (FileProcessSucces)processWithResults.Item2[0];
                    // If slot 4 is null, result[0] stays null.
                    if (processWithResults.Item2[4] != null)
                    {
                        if (processWithResults.Item2[4] is FileProcessFailure fpF2)
                        {
                            // A failed destination write is mapped with onSource set to false, but
                            // the byte count reported is the source read's.
                            result[0] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpF2.Target, source.BytesProcessed, GetFailureReasonByException(fpF2.Exception, false, out message, out numErr, fpF2.Target), false, message, numErr);
                        }
                        else
                        {
                            var fpS = (FileProcessSucces)processWithResults.Item2[4];
                            if (fpS.Skipped)
                            {
                                result[0] = null;
                            }
                            else if (source.BytesProcessed != fpS.BytesProcessed)
                            {
                                // The smaller count is reported: a 2,048-byte read against a
                                // 2,000-byte write records 2,000.
                                result[0] = new CopyFileResultFailure(((ProcessFile)processWithResults.Item1).FileInformation, fpS.Target, Math.Min(source.BytesProcessed, fpS.BytesProcessed), CopyFileFailureReason.VERIFICATIONFAILED, false, "Verification Failed - Inconsistent file size detected on destination", -1);
                            }
                            else
                            {
                                result[0] = new CopyFileResultSucces(((ProcessFile)processWithResults.Item1).FileInformation, fpS.Target, source.BytesProcessed);
                            }
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// This is the verification counterpart, and it also classifies by the innermost exception.
        /// It has no errorNumber and no path test, so device-not-ready codes always become
        /// NetworkDisconnect and a code 2 "Could not find file" always becomes FileMissing.
        /// FileNotFoundException stays above IOException for the same reason as in the copy
        /// overload.
        /// </summary>
        public static VerificationFailureReason GetFailureReasonByException(Exception exceptionTree, out string message)
        {
            message = string.Empty;

            if (exceptionTree == null)
            {
                return VerificationFailureReason.UnhandledException;
            }

            var clonedTree = exceptionTree;
            while (clonedTree.InnerException != null)
            {
                clonedTree = clonedTree.InnerException;
            }

            if (clonedTree is OperationCanceledException)
            {
                message = clonedTree.Message;
                return VerificationFailureReason.CANCELED;
            }
            else if (clonedTree is FileNotFoundException)
            {
                message = clonedTree.Message;
                return VerificationFailureReason.FileMissing;
            }
            else if (clonedTree is IOException ioe)
            {
                var win32ErrorCode = ioe.HResult & 0xFFFF;
                message = $"Error {win32ErrorCode}: {ioe.Message}";
                if (win32ErrorCode == 32)
                {
                    return VerificationFailureReason.ProcessLock;
                }
                else if (win32ErrorCode == 2 && ioe.Message.StartsWith("Could not find file"))
                {
                    return VerificationFailureReason.FileMissing;
                }
                else if (win32ErrorCode == 1392)
                {
                    return VerificationFailureReason.ChecksumError;
                }
                else if (DEVICENOTREADY_ERRORCODES.Contains(win32ErrorCode))
                {
                    return VerificationFailureReason.NetworkDisconnect;
                }
                else
                {
                    return VerificationFailureReason.ReadError;
                }
            }

            message = clonedTree.Message;
            return VerificationFailureReason.UnhandledException;
        }

        /// <summary>
        /// Source verification rereads the source path of every successful copy, whatever its
        /// FileStatus.
        /// </summary>
        public static Queue<IProcess> CreateSourceVerificationQueue(IReadOnlyCollection<IProcessResult> processResultList, HashTypeEnum hashType, out long totalSizeToVerify)
        {
            return CreateVerificationQueue(true, true, processResultList, hashType, out totalSizeToVerify);
        }

        /// <summary>
        /// Destination verification rereads the destination paths. Outside a transfer, only results
        /// whose FileStatus is ACCEPTED are queued.
        /// </summary>
        public static Queue<IProcess> CreateDestinationVerificationQueue(bool partOfTransfer, IReadOnlyCollection<IProcessResult> processResultList, HashTypeEnum hashType, out long totalSizeToVerify)
        {
            return CreateVerificationQueue(partOfTransfer, false, processResultList, hashType, out totalSizeToVerify);
        }

        /// <summary>
        /// Each queued ProcessVerify gets the next index, so indices count only enqueued items. The
        /// expected size is BytesProcessed, the expected date is the source's write time, and the
        /// expected hash is the copy's read hash. Example: successes of 10, 20 and 30 bytes, with
        /// the second not ACCEPTED and partOfTransfer false, give two items with indices 0 and 1
        /// and a total of 40.
        /// </summary>
        private static Queue<IProcess> CreateVerificationQueue(bool partOfTransfer, bool verifySource, IReadOnlyCollection<IProcessResult> processResultList, HashTypeEnum hashType, out long totalSizeToVerify)
        {
            var parameters = GetCurrentIOParameters();
            totalSizeToVerify = 0;
            var verificationQueue = new Queue<IProcess>();
            int index = 0;
            foreach (var cFResult in processResultList.Where(res => res is CopyFileResultSucces))
            {
                var realProcess = cFResult as CopyFileResultSucces;
                if(partOfTransfer || realProcess.FileStatus == PostTransferFileStatus.ACCEPTED)
                {
                    totalSizeToVerify += realProcess.BytesProcessed;
                    verificationQueue.Enqueue(new ProcessVerify(index++, verifySource ? realProcess.FileInformation.FullPath : realProcess.Destination, realProcess.FileInformation.Extension, realProcess.BytesProcessed, realProcess.FileInformation.LastWriteTimeUtc, realProcess.HashValues.CopyReadHash, hashType));
                }
            }

            return verificationQueue;
        }

        /// <summary>
        /// This ordering puts folders before files. Folders are sorted by Index ascending, and
        /// files by ProcessCount descending, then Index ascending. Any other kind compares equal to
        /// everything. Example: file A (ProcessCount 3, Index 5) against file B (ProcessCount 1,
        /// Index 2) returns -1, so A comes first despite its higher Index.
        /// </summary>
        public static int CompareProcesses(IProcess left, IProcess right)
        {
            if (left is ProcessFolder)
            {
                if (right is ProcessFile)
                {
                    return -1;
                }
                else if (right is ProcessFolder)
                {
                    if(left.Index > right.Index)
                    {
                        return 1;
                    }
                    else if (left.Index < right.Index)
                    {
                        return -1;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
            else if (left is ProcessFile)
            {
                if (right is ProcessFolder)
                {
                    return 1;
                }
                else if (right is ProcessFile)
                {
                    if((left as ProcessFile).ProcessCount > (right as ProcessFile).ProcessCount)
                    {
                        return -1;
                    }
                    if ((left as ProcessFile).ProcessCount < (right as ProcessFile).ProcessCount)
                    {
                        return 1;
                    }
                    else if((left as ProcessFile).ProcessCount == (right as ProcessFile).ProcessCount)
                    {
                        if (left.Index > right.Index)
                        {
                            return 1;
                        }
                        else if (left.Index < right.Index)
                        {
                            return -1;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                }
            }
            return 0;
        }
    }
}
