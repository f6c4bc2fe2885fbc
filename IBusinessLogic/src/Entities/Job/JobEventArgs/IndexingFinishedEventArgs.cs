/*
 * Event data for finished indexing, carrying the total bytes indexed as a 64-bit count and a Guid
 * identifier.
 */
using System;

namespace IBusinessLogic.Entities.Job.JobEventArgs
{
    public class IndexingFinishedEventArgs
    {
        public IndexingFinishedEventArgs(long totalBytesIndexed, Guid identifier)
        {
            TotalBytesIndexed = totalBytesIndexed;
            Identifier = identifier;
        }

        public long TotalBytesIndexed;
        public Guid Identifier;
    }
}
