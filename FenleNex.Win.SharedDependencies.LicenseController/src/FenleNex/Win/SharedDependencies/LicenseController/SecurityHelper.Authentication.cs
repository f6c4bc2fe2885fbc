using System.Security.Cryptography;
using System.Text;

namespace FenleNex.Win.SharedDependencies.LicenseController
{
    /// <summary>
    /// The signature sent as X-Authorization with a token request (the rest of SecurityHelper, SecurityHelper.cs,
    /// carries stripped string-hiding code and stays out of the build).
    /// </summary>
    internal partial class SecurityHelper
    {
        /// <summary>
        /// Signs the request fields: the fields as name=value pairs in ordinal order of their names, joined with '&amp;',
        /// HMAC-SHA256 keyed with <see cref="Constants.AUTHENTICATION_SALT"/>, as lower-case hex.
        /// </summary>
        public static string CreateAuthenticationHeader(Dictionary<string, string> fields)
        {
            var payload = string.Join("&", fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Constants.AUTHENTICATION_SALT)))
            {
                return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
            }
        }
    }
}
