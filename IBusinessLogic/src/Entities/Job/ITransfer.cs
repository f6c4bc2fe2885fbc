using System;
using System.Collections.Generic;
using System.ComponentModel;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    /// <summary>
    /// The copy of one source to one destination, run as part of its transfer group.
    /// </summary>
    public interface ITransfer : IJob, INotifyPropertyChanged
    {
        ITransferGroup TransferGroup { get; }
        int Index { get; }
        Guid CascadeIdentifier { get; set; }
        DestinationNode DestinationNode { get; }
        string FinalDestinationRoot { get; }
        /// <summary>
        /// Source index to destination path; a negative key marks an item that is skipped.
        /// </summary>
        Dictionary<long, string> ProcessList { get; }
        IReadOnlyCollection<IProcessResult> ProcessResults { get; }
        long TotalBytesToProcess { get; }
        long TotalBytesToSkip { get; }
        TransferType TransferType { get; set; }
        TransferJobFailureReason FailureReason { get; }
        IProgress<ByteProgress> WriteProgress { get; }
        IProgress<ByteProgress> VerificationProgress { get; }
        int CopyProgress { get; }
        int ValidationProgress { get; }
        string TransferLog { get; }
        string TransferLogJson { get; }
        bool TransferLogAvailable { get; }
        DateTime? EndTime { get; }
        /// <summary>
        /// The transfer has not ended: it waits, copies, verifies or is paused.
        /// </summary>
        bool TransferInProgress { get; }
        /// <summary>
        /// The transfer ended without its copy (failed, canceled, aborted or rolled back), so it can run again.
        /// </summary>
        bool RestartPossible { get; }

        void IndexDestination(List<IProcess> sourceIndex, bool renameWithoutOriginalFileName, bool skipModificationDateCheck);
        void StartProcessing();
        void AddProcessResult(IProcessResult processResult, bool fatalException = false);
        /// <summary>
        /// Ends the transfer: judges the results, writes the logs and raises the events. A non-null
        /// exception ends it as failed.
        /// </summary>
        void Finish(Exception exception);
        void OpenTransferLog();
        List<string> GetFailedFiles();
    }
}
