namespace FenleNex.Win.SharedDependencies.LicenseController.License.Types
{
    /// <summary>
    ///     Activation methods for license
    /// </summary>
    public enum LicenseActivationMode
    {
        /// <summary>
        ///     Activate with onlineserver
        /// </summary>
        REMOTE = 0,
        /// <summary>
        ///     Activate with online server and local floating license
        /// </summary>
        REMOTE_FLOATING = 1,
        /// <summary>
        ///     Activate with locally stored floating license
        /// </summary>
        LOCAL_FLOATING = 2
    }
}
