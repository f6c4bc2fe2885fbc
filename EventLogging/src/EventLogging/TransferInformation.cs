/*
 * Plain data for the TransfersAdded event. Each group holds its source paths, its label and an
 * array of transfers, and each transfer has its own sources and destination.
 */
using System;

namespace EventLogging
{
    public class TransferGroupInformation
    {
        public Guid Id { get; set; }
        public string[] SourcePaths { get; set; }
        public string SourceLabel { get; set; }  
        public TransferInformation[] Transfers { get; set; }
    }
    public class TransferInformation
    {
        public Guid Id { get; set; }
        public string[] SourcePaths { get; set; }
        public string SourceLabel { get; set; }
        public string DestinationPath { get; set; }
    }
}
