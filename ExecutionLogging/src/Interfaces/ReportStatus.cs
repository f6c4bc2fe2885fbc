using System.ComponentModel;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// Each value's Description attribute supplies the label shown to users.
    /// </summary>
    public enum ReportStatus
    {
        /// <summary>
        /// The default success state
        /// </summary>
        [Description("Success")]
        SUCCESS,
        /// <summary>
        /// Success with only a warning of some kind
        /// </summary>
        [Description("Completed with warnings")]
        WARNINGS,
        /// <summary>
        /// Carries no summary, unlike its neighbours. The job ended without success.
        /// </summary>
        [Description("Failed")]
        FAILED,
        /// <summary>
        /// When the user is the final authority and cancels the Application
        /// </summary>
        [Description("Canceled")]
        CANCELED,
        /// <summary>
        /// The most unusual success state, as we chose to stop the process
        /// </summary>
        [Description("Stopped")]
        SUCCESS_LIMITED,
        /// <summary>
        /// Shares the "Stopped" label with SUCCESS_LIMITED, so the description alone cannot tell
        /// the two apart.
        /// </summary>
        [Description("Stopped")]
        STOPPED,
    }
}
