namespace FenleNex.Win.SharedDependencies.Utilities.Browser
{
    /// <summary>
    /// The short links of the vendor's site, each telling the site where in the app it was opened
    /// from.
    /// </summary>
    public class VanityRedirectHelper
    {
        private const string BaseUrl = "https://vendor.example/app/offshoot";

        public static VanityRedirectHelper Instance { get; } = new VanityRedirectHelper();

        /// <summary>
        /// The page to buy a licence, opened from the given place in the app.
        /// </summary>
        public string BuyLicenseUrl(string source)
        {
            return $"{BaseUrl}/buy?source={System.Uri.EscapeDataString(source ?? string.Empty)}";
        }

        /// <summary>
        /// The page to extend the licence of that key (settings License tab).
        /// </summary>
        public string ExtendUrl(string productKey, string source)
        {
            return $"{BaseUrl}/extend?key={System.Uri.EscapeDataString(productKey ?? string.Empty)}&source={System.Uri.EscapeDataString(source ?? string.Empty)}";
        }

        /// <summary>
        /// The page to add activations to the licence of that key.
        /// </summary>
        public string AddActivationsUrl(string productKey, string source)
        {
            return $"{BaseUrl}/add-activations?key={System.Uri.EscapeDataString(productKey ?? string.Empty)}&source={System.Uri.EscapeDataString(source ?? string.Empty)}";
        }

        /// <summary>
        /// The page to upgrade the licence of that key to Pro.
        /// </summary>
        public string UpgradeToProUrl(string productKey, string source)
        {
            return $"{BaseUrl}/upgrade-to-pro?key={System.Uri.EscapeDataString(productKey ?? string.Empty)}&source={System.Uri.EscapeDataString(source ?? string.Empty)}";
        }

        /// <summary>
        /// The page listing the activations of the licence of that key.
        /// </summary>
        public string ManageLicensesUrl(string productKey)
        {
            return $"{BaseUrl}/manage-licenses?key={System.Uri.EscapeDataString(productKey ?? string.Empty)}";
        }
    }
}
