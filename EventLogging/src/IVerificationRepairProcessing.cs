using System;

namespace EventLogging.Interfaces
{
    /// <summary>
    /// Verification repair processing.
    /// </summary>
    public interface IVerificationRepairProcessing
    {
        /// <summary>
        /// When all verification items are finished, this is set to true.
        /// </summary>
        bool VerificationFinished { get; set; }

        /// <summary>
        /// Reflects whether the repair option was selected/used.
        /// </summary>
        bool RepairNeeded { get; }

        /// <summary>
        /// Reflects whether all repair issues have been completed.
        /// </summary>
        bool RepairFinished { get; }

        /// <summary>
        /// Verification succes.
        /// </summary>
        void AddVerificationSucces();

        /// <summary>
        /// Verification failure.
        /// </summary>
        /// <param name="extensionWithSize"></param>
        void AddVerificationFailure(Tuple<string, long> extensionWithSize);

        /// <summary>
        /// Unchecked file(s).
        /// </summary>
        void AddUncheckedFile(int number = 1);

        /// <summary>
        /// Missing file.
        /// </summary>
        void AddMissingFile();

        /// <summary>
        /// Repaired file.
        /// </summary>
        void AddRepairedFile();

        /// <summary>
        /// Repair failure.
        /// </summary>
        void AddRepairFailure();
    }
}
