/*
 * Declares the job contracts. IJob is a single job tied to a source node. IRepairJob extends it
 * with a destination and candidate sources. ITransferGroup holds ITransfer items together with a
 * process queue and a clip list. Both IJob and ITransferGroup raise events through
 * JobExecutionEventHandler, and ITransferGroup also reports the end of indexing through
 * IndexingFinishedEventHandler.
 */
using System;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    public interface IJob
    {
        Guid Identifier { get; }
        SourceNode SourceNode { get; }
        JobStatus Status { get; }
        string CurrentFile { get; }
        TimeSpan ElapsedTime { get; }
        TimeSpan ExpectedTimeRemaining { get; }
        DateTime CreationTime { get; }

        /// <summary>
        /// The single object parameter matches the WaitCallback delegate signature, so the method
        /// can be queued on the thread pool.
        /// </summary>
        void Execute(object stateInfo);
        void Pauze();
        /// <summary>
        /// reason is optional and defaults to null.
        /// </summary>
        void Cancel(string reason = null);

        event JobExecutionEventHandler ExecutionEvent;
        bool Start();
        string GetErrorDescription();
    }

    public interface IRepairJob : IJob
    {
        /// <summary>
        /// Each candidate pairs a SourceNode with a string.
        /// </summary>
        System.Collections.Generic.List<System.Tuple<SourceNode, string>> PossibleSources { get; }
        DestinationNode DestinationNode { get; }
        int RepairProgress { get; }
        /// <summary>
        /// Takes the list of connected storage to choose from.
        /// </summary>
        void DetermineSourceToRepairFrom(System.Collections.Generic.List<IBusinessLogic.Entities.Storage.IStorage> connectedStorage);
    }
    public interface ITransferGroup
    {
        event JobExecutionEventHandler ExecutionEvent;
        event IndexingFinishedEventHandler IndexingFinishedEvent;
        System.Collections.Generic.List<ITransfer> Transfers { get; }
        bool Start();
        void Execute(object stateInfo);
        /// <summary>
        /// Cancels by an integer index, unlike IJob.Cancel, which takes a reason.
        /// </summary>
        void Cancel(int index);
        Guid Identifier { get; }
        Guid CascadingId { get; }
        Guid OriginalSourceId { get; }
        SourceNode SourceNode { get; }
        IBusinessLogic.Entities.Process.IProcessListWithSize ListWithSize { get; }
        System.Collections.Generic.HashSet<string> GetAscMhlScopesOnSource();
        System.Collections.Generic.Queue<IBusinessLogic.Entities.Process.IProcess> ProcessQueue { get; }
        /// <summary>
        /// Sets a process list keyed by long with string values, together with its size list, the
        /// parsed clips and the previous common path.
        /// </summary>
        void SetCascadingProcessList(System.Collections.Generic.Dictionary<long, string> processList, IBusinessLogic.Entities.Process.IProcessListWithSize listWithSize, System.Collections.Generic.List<FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.HermesParsedClip> clips, string previousCommonPath);
        System.Collections.Generic.List<FenleNex.Win.SharedDependencies.HermesController.DirectoryParser.HermesParsedClip> Clips { get; }
    }

    public delegate void JobExecutionEventHandler(object sender, JobExecutionEventArgs eventArgs);
    public delegate void IndexingFinishedEventHandler(object sender, JobEventArgs.IndexingFinishedEventArgs eventArgs);
}
