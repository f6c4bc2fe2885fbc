/*
 * Keeps one process-wide registry of pipe message handlers. The worker fills it at startup, and
 * each client thread searches it by the message name the client sent.
 */
using System.Collections.Generic;

namespace Service.PipeMessages
{
    public class PipeMessageProvider
    {
        #region Singleton
        /// <summary>
        /// Created lazily the first time Instance is read.
        /// </summary>
        private static PipeMessageProvider _pipeMessageProvider = null;
        public static PipeMessageProvider Instance
        {
            get
            {
                if (_pipeMessageProvider == null)
                {
                    _pipeMessageProvider = new PipeMessageProvider();
                }
                return _pipeMessageProvider;
            }
        }
        #endregion

        private List<IPipeMessage> _pipeMessages = new List<IPipeMessage>();

        private PipeMessageProvider()
        {
        }

        public void AddPipeMessage(IPipeMessage pipeMessage)
        {
            _pipeMessages.Add(pipeMessage);
        }

        public IPipeMessage GetPipeMessage(string messageName)
        {
            // Linear search that returns the first handler whose Name equals the given name
            // exactly (case-sensitive), or null if none does; a later handler registered under a
            // duplicate name is never returned.
            return _pipeMessages.Find((item) =>
            {
                return item.Name == messageName;
            });
        }
    }
}
