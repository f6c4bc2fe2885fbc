/*
 * Engine exception carrying an InvalidReasonType and a disk label, both of which can be set only
 * through its constructors.
 */
using Resources.Types;

namespace IBusinessLogic.Exceptions;

public class InvalidNodeException : LANRINIAEngineException
{
    public InvalidNodeException()
    {
        // DiskLabel is left null here.
        Reason = InvalidReasonType.UNKNOWN;
    }

    public InvalidNodeException(InvalidReasonType reason, string diskLabel)
    {
        Reason = reason;
        DiskLabel = diskLabel;
    }

    public string DiskLabel { get; private set; }

    public InvalidReasonType Reason { get; private set; }
}
