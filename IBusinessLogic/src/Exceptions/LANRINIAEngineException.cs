/*
 * Abstract base for engine exceptions; its protected constructor passes no message to Exception.
 */
using System;

namespace IBusinessLogic.Exceptions;

public abstract class LANRINIAEngineException : Exception
{
    protected LANRINIAEngineException()
    {
    }
}
