using System;
using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities.Job;

namespace BusinessLogic.Engine
{
    /// <summary>
    /// What the app and its automation ask of the engine besides transfers and MHL verification:
    /// running an ended transfer again.
    /// </summary>
    public partial class LANRINIAEngineProvider
    {
        #region Restart

        /// <summary>
        /// Runs an ended transfer again between the same source and destination: the ended one is
        /// taken off the list and the pair is transferred anew. False when there is no such
        /// transfer, it can not restart, or its source or destination is no longer in the lists.
        /// </summary>
        public bool RestartTransfer(Guid identifier)
        {
            ITransfer transfer;
            lock (_transfersLock)
            {
                transfer = Transfers.OfType<ITransfer>().FirstOrDefault(job => job.Identifier == identifier);
                if (transfer == null || !transfer.RestartPossible
                    || !Sources.Any(source => source.Identifier == transfer.SourceNode.Identifier)
                    || !Destinations.Any(destination => destination.Identifier == transfer.DestinationNode.Identifier))
                {
                    return false;
                }

                Transfers.Remove(transfer);
            }

            Transfer(new List<Guid> { identifier });
            return Transfers.OfType<ITransfer>().Any(job => job.Identifier == identifier);
        }

        #endregion
    }
}
