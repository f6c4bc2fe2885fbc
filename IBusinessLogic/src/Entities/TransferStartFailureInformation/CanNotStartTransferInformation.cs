/*
 * Collects why a transfer cannot start and turns it into a message for the user. The constructor
 * stores the source nodes. Each Add method records one blocked destination with its reason and
 * also overwrites Reason with that reason. GetUserMessage then reads either the first source or
 * the recorded destinations to build localized text. Unless a caller sets Reason directly, it
 * reflects the last destination added.
 */
using IBusinessLogic.Entities.Nodes;
using log4net;
using Localization;
using FenleNex;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    public class CanNotStartTransferInformation
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Public field that stays at the enum's default until an Add method or a caller sets it;
        /// GetUserMessage only checks whether it equals SOURCE_NOT_AVAILABLE.
        /// </summary>
        public BlockingType Reason;
        /// <summary>
        /// A null source list throws; the destination list always starts empty.
        /// </summary>
        public CanNotStartTransferInformation(List<Nodes.Node> sources, long totalRequiredAmount)
        {
            if (sources == null)
                throw new ArgumentNullException("The source list is null");

            this.Sources = sources;
            this.InvalidDestinations = new List<InvalidDestination>();
        }

        public List<InvalidDestination> InvalidDestinations { get; private set; }
        public List<Nodes.Node> Sources { get; private set; }

        public void AddDestinationWithFalseDestinationFolder(Nodes.Node destination) {
            this.InvalidDestinations.Add(new InvalidDestination(destination, BlockingType.DESTINATION_NOT_AVAILABLE));
            this.Reason = BlockingType.DESTINATION_NOT_AVAILABLE;
        }
        public void AddDestinationWithWriteProtection(Nodes.Node destination) {
            this.InvalidDestinations.Add(new InvalidDestination(destination, BlockingType.WRITEPROTECTED));
            this.Reason = BlockingType.WRITEPROTECTED;
        }

        public string GetUserMessage()
        {
            StringBuilder message = null;

            // A source failure gives one line naming only the first source, whatever destinations
            // were recorded.
            if (this.Reason == TransferStartFailureInformation.BlockingType.SOURCE_NOT_AVAILABLE)
            {
                message = new StringBuilder(string.Format(Localized.InvalidSourceNotAvailable, this.Sources[0].DisplayLabel));
            }
            else
            {
                // Otherwise each destination adds one line, in the order it was added. The first
                // line seeds the builder. Each later one appends a newline, then the line and
                // another newline, so destinations A then B give the text A, newline, B, newline.
                foreach (InvalidDestination invalidDestination in this.InvalidDestinations)
                {
                    BlockingType reason = invalidDestination.BlockReason;
                    switch (reason)
                    {
                        case TransferStartFailureInformation.BlockingType.DESTINATION_NOT_AVAILABLE:
                            // Missing destinations are named by their first path, write-protected
                            // ones by their display label.
                            string messageLine = string.Format(Localized.InvalidNodeNotAvailable, invalidDestination.DestinationNode.Paths[0]);
                            if (message == null)
                            {
                                message = new StringBuilder(messageLine);
                            }
                            else
                            {
                                message.AppendLine();
                                message.AppendLine(messageLine);
                            }
                            break;
                        case TransferStartFailureInformation.BlockingType.WRITEPROTECTED:
                            messageLine = string.Format(Localized.InvalidDestinationWriteProtected, invalidDestination.DestinationNode.DisplayLabel);
                            if (message == null)
                            {
                                message = new StringBuilder(messageLine);
                            }
                            else
                            {
                                message.AppendLine();
                                message.AppendLine(messageLine);
                            }
                            break;
                        default:
                            // Any other reason is logged and adds no text.
                            _logger.Error($"Unknown reason {invalidDestination.BlockReason}");
                            break;
                    }
                }
            }
            return message.ToString();
        }

    }
}
