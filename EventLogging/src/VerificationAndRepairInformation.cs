/*
 * Tallies the results of a verification and repair pass. Its counters are changed through
 * Interlocked, so increments from parallel workers are not lost. Each Add method raises
 * NumberOfFiles together with one category counter, which keeps NumberOfFiles equal to missing
 * plus unchecked plus verified files. A verification failure also counts as verified, sets
 * RepairNeeded and stores its extension and size. Repair results are counted separately, and
 * RepairFinished compares them with the number of failures.
 */
using Resources.Types;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EventLogging.Interfaces
{
    public class VerificationAndRepairInformation : IVerificationRepairProcessing
    {
        public DateTime Started { get; set; }
        public string FinalState { get; set; }
        /// <summary>
        /// Holds one extension-and-size pair for each failed verification; a ConcurrentBag keeps no
        /// particular order.
        /// </summary>
        public ConcurrentBag<Tuple<string, long>> FailedVerificationDescription = new ConcurrentBag<Tuple<string, long>>();
        public int NumberOfFiles;
        public int NumberOfUncheckedFiles;
        public int NumberOfVerifiedFiles;
        public int NumberOfMissingFiles;
        public int NumberOfFailedVerifications;
        public int NumberOfRepairedFiles;
        public int NumberOfNotRepairedFiles;
        public string VerificationFailureMessage;
        /// <summary>
        /// Only ever set to true, by AddVerificationFailure; nothing in this class sets it back to
        /// false.
        /// </summary>
        public bool RepairNeeded { get; private set; } = false;
        /// <summary>
        /// True once every failed verification has an outcome. For example, 3 failures with 2
        /// repaired and 1 not repaired gives 3 - 3 = 0, so the result is true. With no failures it
        /// is true from the start.
        /// </summary>
        public bool RepairFinished => NumberOfFailedVerifications - (NumberOfRepairedFiles + NumberOfNotRepairedFiles) == 0;
        public bool VerificationFinished { get; set; } = false;
        public void AddMissingFile()
        {
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfMissingFiles);
        }
        /// <summary>
        /// Adds number to both counters, so AddUncheckedFile(4) raises NumberOfFiles and
        /// NumberOfUncheckedFiles by 4 each.
        /// </summary>
        public void AddUncheckedFile(int number = 1)
        {
            Interlocked.Add(ref NumberOfFiles, number);
            Interlocked.Add(ref NumberOfUncheckedFiles, number);
        }
        public void AddVerificationFailure(Tuple<string, long> extensionWithSize)
        {
            RepairNeeded = true;
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfVerifiedFiles);
            Interlocked.Increment(ref NumberOfFailedVerifications);
            FailedVerificationDescription.Add(extensionWithSize);
        }
        public void AddVerificationSucces()
        {
            Interlocked.Increment(ref NumberOfFiles);
            Interlocked.Increment(ref NumberOfVerifiedFiles);
        }
        /// <summary>
        /// Repair outcomes do not touch NumberOfFiles, because the file was already counted when
        /// its verification failed.
        /// </summary>
        public void AddRepairedFile()
        {
            Interlocked.Increment(ref NumberOfRepairedFiles);
        }
        public void AddRepairFailure()
        {
            Interlocked.Increment(ref NumberOfNotRepairedFiles);
        }
    }
}
