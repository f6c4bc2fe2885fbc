using System;

namespace IBusinessLogic.Exceptions;

/// <summary>
/// Not derived from LANRINIAEngineException, so handlers that catch only engine errors will not see it.
/// </summary>
public class TransferLimitException : Exception
{
    public TransferLimitException()
        : base("Transfer limit reached") { }
}
