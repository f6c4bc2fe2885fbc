/*
 * Turns a successful copy result into a legacy media hash list with one entry and saves it as XML
 * next to the copied file, with an ".mhl" suffix. The entry holds the file name without its
 * folder, its size and modification date, the current UTC time, and the copy-read checksum in the
 * field that matches the hash algorithm. Results that are not successful copies, or that have no
 * destination, produce nothing. A failed save is logged rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using Resources.Types;
using FenleNex.Win.SharedDependencies.MHL.Legacy;
using FenleNex.Win.SharedDependencies.MHL.XML;
using FenleNex.Win.SharedDependencies.Utilities.FileSystem;
using FenleNex.Win.SharedDependencies.Utilities.Formatting;
using log4net;

namespace ExecutionLogic.Sidecar
{
    /// <summary>
    /// Writes an MHL sidecar (<see cref="SidecarMHL"/>) beside each copied file, as
    /// "&lt;file&gt;.mhl": a legacy hash list holding that one file and its checksum.
    /// </summary>
    public class MHLSidecarProcessor : ISidecarProcessor
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// In trial mode the xxHash64 entry gets only its big-endian form. The flag is also handed
        /// to SidecarMHL.
        /// </summary>
        private readonly bool _trial;

        public MHLSidecarProcessor(bool trial)
        {
            _trial = trial;
        }

        public void CreateSidecar(IProcessResult result)
        {
            // Only a successful copy with a non-empty destination gets a sidecar. Failed results
            // and other result types return silently.
            if (result is not CopyFileResultSucces copyResult || string.IsNullOrEmpty(copyResult.Destination))
            {
                return;
            }

            var sidecar = new SidecarMHL(copyResult, _trial);
            // The entry names just the file, without a folder, because the .mhl is written into
            // the same folder as the file it describes.
            var hash = new Hash
            {
                FileIncludingDirectoryPath = Path.GetFileName(sidecar.FileName),
                Size = sidecar.Size,
                LastModificationDate = sidecar.ModificationDate,
                HashDate = DateTime.UtcNow,
            };

            // The legacy list has fields for xxHash64, MD5, SHA-1 and C4 only.
            switch (sidecar.HashValues.HashType)
            {
                // Any other hash type matches no case, so every checksum field stays empty, yet
                // the entry is still written.
                case HashTypeEnum.XXH64:
                    // The copy-read hash goes into the big-endian field. The second field holds
                    // its endianness-converted form and is filled only outside trial mode.
                    hash.Xx64HashBE = sidecar.HashValues.CopyReadHash;
                    if (!_trial)
                    {
                        hash.Xx64Hash = HashFormatting.ConvertEndianess(hash.Xx64HashBE);
                    }
                    break;
                case HashTypeEnum.MD5:
                    hash.Md5Hash = sidecar.HashValues.CopyReadHash;
                    break;
                case HashTypeEnum.SHA1:
                    hash.Sha1Hash = sidecar.HashValues.CopyReadHash;
                    break;
                case HashTypeEnum.C4:
                    hash.C4Hash = sidecar.HashValues.CopyReadHash;
                    break;
            }

            var mediaList = new MediaHashList();
            // The creator block records the user and the machine that ran the copy.
            mediaList.Creator.Name = Environment.UserName;
            mediaList.Creator.HostName = Environment.MachineName;
            mediaList.Hashes.Add(hash);

            try
            {
                // An XmlSerializerNamespaces holding only the empty name keeps the serializer from
                // adding xsi and xsd declarations to the root. For example, a FileName ending in
                // clip.mov is saved as clip.mov.mhl.
                XmlUtils.Save(mediaList, sidecar.FileName + ".mhl", StreamHelper.GetGeneralFileStream, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            catch (Exception exception)
            {
                // Only the exception message is logged, and the method returns normally.
                _logger.Error($"Could not write the MHL sidecar of {sidecar.FileName}: {exception.Message}");
            }
        }
    }
}
