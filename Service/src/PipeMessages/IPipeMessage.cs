/*
 * Contract for a named handler that serves one connected pipe client.
 */
using FenleNex.Win.SharedDependencies.Utilities.NamedPipes;

namespace Service.PipeMessages
{
    public interface IPipeMessage
    {
        public string Name { get; }
        public void Execute(PipeServer server);
    }
}
