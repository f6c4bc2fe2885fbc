/*
 * Serves the licence key and error messages as localized strings, each looked up by its own name
 * in a resource manager over the embedded Localized resources.
 */
using System.Globalization;
using System.Resources;

namespace FenleNex.Win.SharedDependencies.LicenseController.Localization
{
    /// <summary>
    /// The licence messages of Localized.resx (the strongly typed accessor a resx designer would generate).
    /// </summary>
    internal static class Localized
    {
        /// <summary>
        /// Created on the first read of ResourceManager and reused for every later lookup.
        /// </summary>
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                    _resourceManager = new ResourceManager("FenleNex.Win.SharedDependencies.LicenseController.Localization.Localized", typeof(Localized).Assembly);

                return _resourceManager;
            }
        }

        /// <summary>
        /// When this is null, each GetString call falls back to the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// Each property looks the resource up again on every read, so a change of Culture shows on
        /// the next access. A name missing from the resources yields null.
        /// </summary>
        public static string KeyDeactivatedFromSamePc => ResourceManager.GetString("KeyDeactivatedFromSamePc", Culture);

        public static string KeyAlreadyConsumedOtherPc => ResourceManager.GetString("KeyAlreadyConsumedOtherPc", Culture);

        public static string LicenseErrorOffline => ResourceManager.GetString("LicenseErrorOffline", Culture);

        public static string LicenseErrorTLS => ResourceManager.GetString("LicenseErrorTLS", Culture);

        public static string LicenseErrorInvalidKey => ResourceManager.GetString("LicenseErrorInvalidKey", Culture);

        public static string LicenseErrorInvalidEmail => ResourceManager.GetString("LicenseErrorInvalidEmail", Culture);

        public static string LicenseErrorTrialNotEligible => ResourceManager.GetString("LicenseErrorTrialNotEligible", Culture);

        public static string LicenseErrorLeaseExpiredError => ResourceManager.GetString("LicenseErrorLeaseExpiredError", Culture);

        public static string LicenseErrorServerError => ResourceManager.GetString("LicenseErrorServerError", Culture);

        public static string LicenseErrorNoLeasesLeft => ResourceManager.GetString("LicenseErrorNoLeasesLeft", Culture);
    }
}
