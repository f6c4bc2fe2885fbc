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
    }
}
