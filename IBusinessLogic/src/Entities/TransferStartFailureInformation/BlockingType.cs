/*
 * Lists why a transfer is blocked: an unavailable source or destination, or write protection.
 */
namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    public enum BlockingType
    {
        SOURCE_NOT_AVAILABLE,
        DESTINATION_NOT_AVAILABLE,
        WRITEPROTECTED
    }
}
