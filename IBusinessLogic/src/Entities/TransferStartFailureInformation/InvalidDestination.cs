/*
 * Pairs a destination node with the reason it blocks a transfer; a null node throws at
 * construction, and both values are read-only afterwards.
 */
using IBusinessLogic.Entities.Nodes;
using System;

namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    public class InvalidDestination
    {
        public InvalidDestination(Nodes.Node destinationNode, BlockingType reason)
        {
            this.DestinationNode = destinationNode ?? throw new ArgumentNullException("destination drive is null");
            this.BlockReason = reason;
        }
        public BlockingType BlockReason { get; private set; }
        public Nodes.Node DestinationNode { get; private set; }
    }
}
