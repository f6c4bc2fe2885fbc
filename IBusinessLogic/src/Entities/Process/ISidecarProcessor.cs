/*
 * Declares a processor that creates a sidecar from a process result.
 */
namespace IBusinessLogic.Entities.Process
{
    public interface ISidecarProcessor
    {
        void CreateSidecar(IProcessResult result);
    }
}
