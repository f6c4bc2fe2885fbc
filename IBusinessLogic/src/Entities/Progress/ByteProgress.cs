namespace IBusinessLogic.Entities.Progress
{
    /// <summary>
    /// One progress sample of a read, write or verification: the bytes processed so far, the time
    /// they took, and the index of the transfer (destination) that reported it.
    /// </summary>
    public class ByteProgress
    {
        public string FileName { get; }

        public long BytesProcessed { get; }

        public long ElapsedMilliseconds { get; }

        public int TransferIndex { get; }

        public ByteProgress(string fileName, long bytesProcessed, long elapsedMilliseconds, int transferIndex)
        {
            FileName = fileName;
            BytesProcessed = bytesProcessed;
            ElapsedMilliseconds = elapsedMilliseconds;
            TransferIndex = transferIndex;
        }

        public ByteProgress(long bytesProcessed, long elapsedMilliseconds, int transferIndex) : this(null, bytesProcessed, elapsedMilliseconds, transferIndex)
        {
        }
    }
}
