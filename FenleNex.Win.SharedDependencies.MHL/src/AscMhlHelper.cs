/*
 * Builds ASC MHL manifests and the chain file that indexes them, all through caller-supplied
 * callbacks for file access. CreateManifestWithInfo makes the header, then AddFilesToManifest,
 * AddMhlReferencesToManifest and AddSourceReviewToManifest fill the body. SaveManifest writes the
 * manifest under the next free sequence number. CreateOrUpdateChain must run after the manifest is
 * on disk, because it hashes the saved file and appends that C4 value to the chain.
 * DetermineAction decides for each hash whether it is written as original, verified or failed, by
 * comparing the source, verification and history hashes against the destination hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NokitaKaze.Base58Check;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.XML;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Cryptography;
using FenleNex.Win.SharedDependencies.MHL.Scopes;
using log4net;
using System.Reflection;
using System.Text;

namespace FenleNex.Win.SharedDependencies.MHL
{
    public static class AscMhlHelper
    {
        /// <summary>
        /// Replaces manifest.hashes with one entry per file; an empty list leaves hashes null
        /// rather than an empty array. Paths are made relative by removing every occurrence of
        /// scope, turning backslashes into slashes and trimming leading slashes: scope "D:\Card"
        /// and destination "D:\Card\Clip\A.mov" give "Clip/A.mov".
        /// </summary>
        internal static void AddFilesToManifest(string scope, HashListType manifest, List<FileHashInfo> fileHashes, Dictionary<string, Dictionary<string, string>> clipReview)
        {
            List<HashType> hashes = new List<HashType>();
            foreach (var file in fileHashes)
            {
                HashType hashType = new HashType
                {
                    path = new HashTypePath()
                    {
                        Value = file.FileNameDestination.Replace(scope, string.Empty).Replace('\\', '/').TrimStart('/'),
                        size = file.Size.ToString(),
                        creationdate = file.CreationDate.ToUniversalTime(),
                        creationdateSpecified = true,
                        lastmodificationdate = file.LastModificationDate.ToUniversalTime(),
                        lastmodificationdateSpecified = true,
                    },   
                };

                // previousPath is written only when the file's relative path changed between
                // source and destination.
                if (file.RelativePathSource != file.RelativePathDestination)
                {
                    hashType.previousPath = file.RelativePathSource.Replace('\\', '/').TrimStart('/');
                }

                AddHashesToHashType(file, hashType);
                AddClipReviewToHashType(file, hashType, clipReview);

                hashes.Add(hashType);
            }
            manifest.hashes = hashes.Count > 0 ? hashes.ToArray() : null;
        }

        /// <summary>
        /// Adds only the hash kinds whose value is non-empty. All of them share the file's single
        /// HashDate, converted to UTC.
        /// </summary>
        private static void AddHashesToHashType(FileHashInfo file, HashType hashType)
        {
            if (!string.IsNullOrEmpty(file.xxh64))
            {
                hashType.xxh64 = new HashFormatType
                {
                    action = DetermineAction(file, MHLSupportedHashTypeEnum.XXH64),
                    Value = file.xxh64,
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }

            if (!string.IsNullOrEmpty(file.md5))
            {
                hashType.md5 = new HashFormatType
                {
                    Value = file.md5,
                    action = AscMhlHelper.DetermineAction(file, MHLSupportedHashTypeEnum.MD5),
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }

            if (!string.IsNullOrEmpty(file.sha1))
            {
                hashType.sha1 = new HashFormatType
                {
                    Value = file.sha1,
                    action = AscMhlHelper.DetermineAction(file, MHLSupportedHashTypeEnum.SHA1),
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }

            if (!string.IsNullOrEmpty(file.c4))
            {
                hashType.c4 = new HashFormatType
                {
                    Value = file.c4,
                    action = AscMhlHelper.DetermineAction(file, MHLSupportedHashTypeEnum.C4),
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }

            if (!string.IsNullOrEmpty(file.xxh128))
            {
                hashType.xxh128 = new HashFormatType
                {
                    Value = file.xxh128,
                    action = AscMhlHelper.DetermineAction(file, MHLSupportedHashTypeEnum.XXH128),
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }

            if (!string.IsNullOrEmpty(file.xxh3))
            {
                hashType.xxh3 = new HashFormatType
                {
                    Value = file.xxh3,
                    action = AscMhlHelper.DetermineAction(file, MHLSupportedHashTypeEnum.XXH3),
                    actionSpecified = true,
                    hashdate = file.HashDate.ToUniversalTime(),
                    hashdateSpecified = true
                };
            }
        }

        /// <summary>
        /// Clears any existing references first, so an empty scope list leaves the manifest with
        /// none. Each reference path is relative to currentScope, built the same way as the file
        /// paths, and carries only the C4 value of that scope's manifest.
        /// </summary>
        internal static void AddMhlReferencesToManifest(HashListType manifest, string currentScope, List<Scope> scopes)
        {
            manifest.references = null;
            if (scopes.Count > 0)
            {
                List<HashListReferenceType> references = new List<HashListReferenceType>();
                
                foreach (var scope in scopes)
                {
                    references.Add(new HashListReferenceType
                    {
                        path = scope.MhlFileName.Replace(currentScope, string.Empty).Replace('\\', '/').TrimStart('/'),
                        c4 = new HashFormatType
                        {
                            Value = scope.MhlC4Hash,
                        }
                    });
                }
                manifest.references = references.ToArray();
			}
        }

        /// <summary>
        /// The match test always uses the value of the file's main hash type, whatever hashType is
        /// passed. A match needs CopySourceHash, VerificationSourceHash and the destination hash to
        /// agree, or CopySourceHash to be empty and the verification hash to equal the destination.
        /// After a match, no history hash gives original, and a history hash equal to the
        /// destination gives verified. A history hash that differs leaves the result as failed, as
        /// does a failed match. Hex-style hashes are compared ignoring case, while C4 values are
        /// compared exactly because Base58 is case-sensitive.
        /// </summary>
        internal static ActionAttributeType DetermineAction(FileHashInfo file, MHLSupportedHashTypeEnum hashType)
        {
            ActionAttributeType action = ActionAttributeType.failed;
            var hashValueForDestination = GetHashByHashType(file, file.MainHashType);
            var ignoreCase = file.MainHashType != MHLSupportedHashTypeEnum.C4;
            if (file.CopySourceHash.Equals(file.VerificationSourceHash, ignoreCase) && file.CopySourceHash.Equals(hashValueForDestination, ignoreCase) || (string.IsNullOrEmpty(file.CopySourceHash) && file.VerificationSourceHash.Equals(hashValueForDestination, ignoreCase)))
            {
                if (string.IsNullOrEmpty(file.HistorySourceHash))
                {
                    action = ActionAttributeType.original;
                }
                else if (file.HistorySourceHash.Equals(hashValueForDestination, ignoreCase))
                {
                    action = ActionAttributeType.verified;
                }
            }

            // A secondary hash type cannot be verified by the history comparison, so verified is
            // reported as original for it; failed passes through unchanged.
            if (hashType != file.MainHashType)
            { 
                return action == ActionAttributeType.verified ? ActionAttributeType.original : action;
            }
            return action;
        }

        /// <summary>
        /// Returns null for any hash type not listed, and DetermineAction's comparisons then treat
        /// that as no match.
        /// </summary>
        private static string GetHashByHashType(FileHashInfo file, MHLSupportedHashTypeEnum hashType)
        {
            switch (hashType)
            {
                case MHLSupportedHashTypeEnum.XXH64:
                    return file.xxh64;
                case MHLSupportedHashTypeEnum.MD5:
                    return file.md5;
                case MHLSupportedHashTypeEnum.SHA1:
                    return file.sha1;
                case MHLSupportedHashTypeEnum.C4:
                    return file.c4;
                case MHLSupportedHashTypeEnum.XXH3:
                    return file.xxh3;
                case MHLSupportedHashTypeEnum.XXH128:
                    return file.xxh128;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Extension helper with a case switch. A null left side gives false instead of throwing,
        /// so a missing hash simply fails to match.
        /// </summary>
        private static bool Equals(this string left, string right, bool ignoreCase)
        {
            return left?.Equals(right, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == true;
        }

        /// <summary>
        /// Looks up the review fields by the source file name, not the destination, and attaches
        /// them as clip metadata. With no entry for the file, metadata is left untouched.
        /// </summary>
        private static void AddClipReviewToHashType(FileHashInfo file, HashType hashType, Dictionary<string, Dictionary<string, string>> clipReview)
        {
            if (clipReview != null && clipReview.Count > 0 && clipReview.TryGetValue(file.FileNameSource, out var reviews))
            {
                var clipInfo = new ClipInfo();
                foreach (var review in reviews)
                {
                    clipInfo.Fields.Add(new ClipInfoField(review.Key, review.Value));
                }
                hashType.metadata = new ClipInfoMetadataType { ClipInfo = clipInfo };
            }
        }

        /// <summary>
        /// Empty or null fields leave manifest.metadata as it was.
        /// </summary>
        internal static void AddSourceReviewToManifest(HashListType manifest, Dictionary<string, string> sourceReviewFields)
        {
            if (sourceReviewFields != null && sourceReviewFields.Count > 0)
            {
                var sourceInfo = new SourceInfo();
                foreach (var field in sourceReviewFields)
                {
                    sourceInfo.Fields.Add(new SourceInfoField(field.Key, field.Value));
                }
                manifest.metadata = new SourceInfoMetadataType { SourceInfo = sourceInfo };
            }
        }

        /// <summary>
        /// creationdate is taken as local time; GetManifestFileName converts it to UTC when
        /// building the file name. Any process value other than TRANSFER or FLATTEN maps to
        /// inplace.
        /// </summary>
        internal static HashListType CreateManifestWithInfo(CreatorInfo creatorInfo, MhlProcess processType, string[] ignorePatterns)
        {
            return new HashListType
            {
                creatorinfo = new CreatorInfoType
                {
                    creationdate = DateTime.Now,
                    tool = new ToolType
                    {
                        Value = creatorInfo.Tool.Name,
                        version = creatorInfo.Tool.Version,
                    },
                    hostname = creatorInfo.HostName,
                    author = creatorInfo.Authors.Select(x => new AuthorType
                    {
                        Value = x.Name,
                        email = x.Email,
                        phone = x.PhoneNumber,
                        role = x.Role,
                    } ).ToArray(),
                    location = creatorInfo.Location,
                    comment = creatorInfo.Comment
                },
                processinfo = new ProcessInfoType
				{
                    process = processType == MhlProcess.TRANSFER ? ProcessType.transfer : processType == MhlProcess.FLATTEN ? ProcessType.flatten : ProcessType.inplace,
                    ignore = Constants.DEFAULTIGNOREPATTERNS.Union(ignorePatterns ?? new string[0]).ToArray(),
				}
            };
        }    

        /// <summary>
        /// The out fileName is set before saving, so callers get the path even when the method
        /// returns false. Only XmlException is caught and logged; other exceptions propagate.
        /// </summary>
        internal static bool SaveManifest(HashListType manifest, string sourceLabel, string location, Func<string, string, int> getFileCount, Func<string, FileMode, FileAccess, Stream> getStream, out string fileName)
        {
            fileName = Path.Combine(location, GetManifestFileName(location, sourceLabel, manifest.creatorinfo.creationdate, getFileCount));
            try
            {
				XmlUtils.Save(manifest, fileName, getStream, new XmlSerializerNamespaces(new[] { new XmlQualifiedName(string.Empty, "urn:ASC:MHL:v2.0") }));
            }
            catch (XmlException ex)
            {
                _Logger.Error($"Exception occured in SaveManifest. Message: {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The log line says "Created" when the chain holds exactly one entry, which is the one
        /// just added.
        /// </summary>
        private static bool SaveChain(DirectoryType chain, string location, Func<string, FileMode, FileAccess, Stream> getStream)
        {
            try
            {
                _Logger.Debug((chain.hashlist.Count == 1 ? "Created" : "Updated") + " chain " + Path.Combine(location, Constants.CHAIN_FILE));
                XmlUtils.Save(chain, Path.Combine(location, Constants.CHAIN_FILE), getStream, new XmlSerializerNamespaces(new[] { new XmlQualifiedName(string.Empty, "urn:ASC:MHL:DIRECTORY:v2.0") }));
            }
            catch (XmlException ex)
            {
                _Logger.Error($"Exception occured in SaveChain. Message: {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The sequence number is one more than the count of "*.mhl" matches minus the count of
        /// "._*" matches in location. For example, 3 and 1 give 0003, producing
        /// "0003_label_yyyy-MM-dd_hhmmssZ.mhl" with the creation time in UTC. The number is
        /// zero-padded to four digits.
        /// </summary>
        private static string GetManifestFileName(string location, string sourceLabel, DateTime creationDate, Func<string, string, int> _getFileCount)
        {
            int numarHiddenFiles = _getFileCount.Invoke(location, "._*");
            int actualFilesNumber = _getFileCount.Invoke(location, "*.mhl") - numarHiddenFiles;
            int indexNb = actualFilesNumber + 1;
            return $"{indexNb.ToString("0000")}_{sourceLabel}_{creationDate.ToUniversalTime().ToString("yyyy-MM-dd")}_{creationDate.ToUniversalTime().TimeOfDay.ToString("hhmmss")}Z.mhl";
        }

        /// <summary>
        /// Loads the existing chain, appends an entry for the manifest fileName and saves the chain
        /// again. If both schema files are present, the chain is validated against them first. A
        /// chain that fails validation is not loaded, so a fresh chain is started with sequence
        /// number 1. A chain that cannot be loaded returns false and leaves c4Hash null.
        /// </summary>
        internal static bool CreateOrUpdateChain(string location, string xsdLocation, string fileName, Func <string,bool> fileExists, Func<string, FileMode, FileAccess, Stream> getStream, out string c4Hash)
        {
            c4Hash = null;
            DirectoryType chain = null;
            bool xsdExists = true;
            if (fileExists.Invoke(Path.Combine(location, Constants.CHAIN_FILE)))
            {
                if (xsdLocation != null && fileExists.Invoke(Path.Combine(xsdLocation, Constants.CHAIN_XSD)) && fileExists.Invoke(Path.Combine(xsdLocation, Constants.ASCMHL_XSD)))
                {
                    //Validate Chain file
                    try
                    {
                        XmlUtils.ValidateXmlFile(Path.Combine(location, Constants.CHAIN_FILE), getStream, 
                                             new[] { Path.Combine(xsdLocation, Constants.CHAIN_XSD), Path.Combine(xsdLocation, Constants.ASCMHL_XSD) });
                    }
                    catch (XmlException ex)
                    {
                        _Logger.Error($"Error validating chain file {Path.Combine(location, Constants.CHAIN_FILE)}. Message: {ex.Message}");
						xsdExists = false;
                    }
                }
                if (xsdExists)
                {
                    try
                    {
                        chain = XmlUtils.Load<DirectoryType>(getStream.Invoke(Path.Combine(location, Constants.CHAIN_FILE), FileMode.Open, FileAccess.Read
                                                                                ));
                    }
                    catch { return false; }
                }
            }
            // With no chain file, or an unloaded one, a new chain is created, and the first entry
            // gets sequencenr "1".
            chain = chain ?? new DirectoryType();
            var newHashList = new HashlistType
            {
                path = Path.GetFileName(fileName),
                c4 = new HashFormatType
                {
                    Value = Getc4ValueForfile(fileName, getStream),
                },
                sequencenr = (chain.hashlist.Count + 1).ToString(),
            };
            chain.hashlist.Add(newHashList);
            // c4Hash is set before the save, so it holds a value even if SaveChain returns false.
            c4Hash = newHashList.c4.Value;
            return SaveChain(chain,location, getStream);
        }
        /// <summary>
        /// The C4 ID is "c4" plus the Base58 form of the SHA-512 digest, left-padded to 88
        /// characters with '1', the Base58 zero digit. Short encodings from digests with leading
        /// zero bytes therefore still give a fixed-width ID.
        /// </summary>
        public static string Getc4ValueForfile(string fileName, Func<string, FileMode, FileAccess, Stream> getStream ,bool convertLineEndings = false )
        {
            if (!convertLineEndings)
            {
                using (SHA512 sha512 = SHA512.Create())
                {
                    using (Stream fileStream = getStream.Invoke(fileName, FileMode.Open, FileAccess.Read))
                    {
                        return "c4" + Base58CheckEncoding.EncodePlain(sha512.ComputeHash(fileStream)).PadLeft(88,'1');
                    }
                }
            }
            else
            {
                using (SHA512 sha512 = SHA512.Create())
                {
                    using (Stream fileStream = getStream.Invoke(fileName, FileMode.Open, FileAccess.Read))
                    {
                        // This branch hashes the text with its line endings flipped. If any CRLF
                        // is present, every CRLF becomes LF; otherwise every LF becomes CRLF. The
                        // result is then re-encoded as UTF-8, so the hash covers the decoded text,
                        // not the original bytes.
                        using (TextReader textReader = new StreamReader(fileStream))
                        {
                            string fileContents = textReader.ReadToEnd();
                            if (fileContents.Contains("\r\n"))
                            {
                                fileContents = fileContents.Replace("\r\n", "\n");
                            }
                            else if (fileContents.Contains("\n"))
                            {
                                fileContents = fileContents.Replace("\n", "\r\n");
                            }

                            return "c4" + Base58CheckEncoding.EncodePlain(sha512.ComputeHash(Encoding.UTF8.GetBytes(fileContents))).PadLeft(88, '1');
                        }
                    }
                }               
            }
        }

		/// <summary>
		/// Shared by SaveManifest, SaveChain and CreateOrUpdateChain for error and debug messages.
		/// </summary>
		private static readonly ILog _Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
