/*
 * The steps of the media engine's startup, from idle to initialized or error.
 */
namespace MediaEngine.API
{
    public enum InitializationState
    {
        IDLE,
        INITIALIZING,
        INITIALIZED,
        ERROR
    }
}
