namespace Service
{
    /// <summary>
    /// Service state.
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// Not installed.
        /// </summary>
        NOT_INSTALLED = 0,

        /// <summary>
        /// Started.
        /// </summary>
        STARTED,

        /// <summary>
        /// Error.
        /// </summary>
        ERROR,
    }
}
