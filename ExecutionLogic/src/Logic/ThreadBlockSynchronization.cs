namespace ExecutionLogic.Logic
{
    /// <summary>
    /// One block buffer shared by a producer and its consumers. The producer waits until every
    /// consumer has taken the current block, copies the next one into OverlapBuffer and raises
    /// BlockIndex; each consumer waits for BlockIndex to move, takes the block and counts itself in.
    /// Critical consumers (the destination writers) decide whether reading is still worth it: once
    /// all of them have failed, the producer stops. All access goes through Monitor on this object.
    /// </summary>
    public class ThreadBlockSynchronization
    {
        public int Consumers { get; private set; }

        public int CriticalConsumers { get; private set; }

        public byte[] OverlapBuffer;

        public int BytesInOverlapBuffer;

        /// <summary>
        /// 0 until the first block of the current file is published.
        /// </summary>
        public long BlockIndex;

        public bool LastBlock;

        public int ProcessedByConsumerCount;

        public bool ProducerFailed;

        public bool FatalExceptionOnProducer;

        /// <summary>
        /// Critical consumers that failed on the current file. They keep taking blocks until the
        /// file ends, so the producer is not held up.
        /// </summary>
        public int ExceptionOnCriticalConsumerCount;

        /// <summary>
        /// Critical consumers that stopped for good; they take no more blocks.
        /// </summary>
        public int FatalExceptionOnCriticalConsumerCount;

        public ThreadBlockSynchronization(int consumers, int criticalConsumers, int bufferSize)
        {
            Consumers = consumers;
            CriticalConsumers = criticalConsumers;
            OverlapBuffer = new byte[bufferSize];
            ProcessedByConsumerCount = consumers;
        }

        public bool ProcessedByAllConsumers
        {
            get { return ProcessedByConsumerCount + FatalExceptionOnCriticalConsumerCount >= Consumers; }
        }

        public bool ConsumersActive
        {
            get { return FatalExceptionOnCriticalConsumerCount < Consumers; }
        }

        public bool HasCriticalConsumers
        {
            get { return CriticalConsumers > 0; }
        }

        public bool CriticalConsumersActive
        {
            get { return FatalExceptionOnCriticalConsumerCount < CriticalConsumers; }
        }

        public bool ExceptionOnAllCriticalConsumers
        {
            get { return HasCriticalConsumers && ExceptionOnCriticalConsumerCount + FatalExceptionOnCriticalConsumerCount >= CriticalConsumers; }
        }

        /// <summary>
        /// Called by the producer with each new block: a block published means the producer is
        /// sound again.
        /// </summary>
        public void ResetFatalExceptions()
        {
            FatalExceptionOnProducer = false;
        }

        /// <summary>
        /// Prepares the buffer for the next file. A buffer size of 0 means the size is chosen per
        /// file (optimalBufferSize).
        /// </summary>
        public void ResetState(int bufferSize, int optimalBufferSize)
        {
            var size = bufferSize == 0 ? optimalBufferSize : bufferSize;
            if (size > 0 && (OverlapBuffer == null || OverlapBuffer.Length != size))
            {
                OverlapBuffer = new byte[size];
            }

            BlockIndex = 0;
            BytesInOverlapBuffer = 0;
            LastBlock = false;
            // A producer that stopped for good stays failed, so its consumers do not wait for it.
            if (!FatalExceptionOnProducer)
            {
                ProducerFailed = false;
            }
            ExceptionOnCriticalConsumerCount = 0;
            ProcessedByConsumerCount = Consumers;
        }
    }
}
