using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Hands one process (file or folder) at a time to the processor threads of a manager and
    /// collects the result each leaves in its slot. The manager sets Process, raises ProcessIndex
    /// and pulses; each thread works on the new process and, when done, counts itself in and
    /// pulses back. All access goes through Monitor on this object.
    /// </summary>
    public class ThreadProcessSynchronization
    {
        /// <summary>
        /// The number of result slots (one per thread result).
        /// </summary>
        public int ResultCount { get; private set; }

        /// <summary>
        /// The count the threads must reach on ProcessedByConsumerCount before a step is done.
        /// </summary>
        public int ConsumerCount { get; private set; }

        public IProcess Process;

        /// <summary>
        /// Raised by the manager for each new process; the threads wait until it moves on.
        /// </summary>
        public long ProcessIndex;

        public IThreadProcessResult[] ThreadProcessResults;

        /// <summary>
        /// Set when there is no more process to hand out; the threads then leave their loops.
        /// </summary>
        public bool FinishedProcessing;

        public bool ProcessedByProducer;

        public int ProcessedByConsumerCount;

        public bool ProducerFailed;

        public bool FatalExceptionOnProducer;

        /// <summary>
        /// Threads that stopped for good after a fatal failure. They take part in no later step,
        /// so each step counts them as done from its start.
        /// </summary>
        public int FatalExceptionOnConsumerCount;

        public bool ProcessedByAllThreads
        {
            get { return ProcessedByProducer && ProcessedByConsumerCount >= ConsumerCount; }
        }

        public ThreadProcessSynchronization(int resultCount, int consumerCount)
        {
            ResultCount = resultCount;
            ConsumerCount = consumerCount;
            ThreadProcessResults = new IThreadProcessResult[resultCount];
        }

        /// <summary>
        /// Starts the count of a new step.
        /// </summary>
        public void ResetProcessedCount()
        {
            ProcessedByProducer = false;
            ProducerFailed = false;
            ProcessedByConsumerCount = FatalExceptionOnConsumerCount;
        }
    }
}
