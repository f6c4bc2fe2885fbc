/*
 * Carries the hash values recorded at several stages (checkpoint, copy read and write, and
 * verification of source and destination) together with the hash type. It also holds an optional
 * array of legacy checksums.
 */
using Resources.Types;

namespace IBusinessLogic.Entities.Hash
{
    public struct HashValues
    {
        public HashTypeEnum HashType;
        public string CheckpointHash;
        public string CopyReadHash;
        public string CopyWriteHash;
        public string VerificationSourceHash;
        public string VerificationDestinationHash;
        public string[]? LegacyChecksums;

        public HashValues(HashTypeEnum hashType, string checkpointHash, string copyReadHash, string copyWriteHash, string verificationSourceHash, string verificationDestinationHash)
        {
            HashType = hashType;
            CheckpointHash = checkpointHash;
            CopyReadHash = copyReadHash;
            CopyWriteHash = copyWriteHash;
            VerificationSourceHash = verificationSourceHash;
            VerificationDestinationHash = verificationDestinationHash;
            // Legacy checksums are null unless the longer constructor is used.
            LegacyChecksums = null;
        }

        public HashValues(
            HashTypeEnum hashType,
            string checkpointHash,
            string copyReadHash,
            string copyWriteHash,
            string verificationSourceHash,
            string verificationDestinationHash,
            string[]? legacyChecksums)
            : this(hashType, checkpointHash, copyReadHash, copyWriteHash, verificationSourceHash, verificationDestinationHash)
        {
            // The longer constructor chains to the shorter one first, then overwrites the null
            // legacy checksums.
            LegacyChecksums = legacyChecksums;
        }
    }
}
