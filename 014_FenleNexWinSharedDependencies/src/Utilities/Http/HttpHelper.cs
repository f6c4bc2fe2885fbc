using System.Web;

namespace FenleNex.Win.SharedDependencies.Utilities.Http
{
    public static class HttpHelper
    {
        /// <summary>
        /// The decoded value of a query parameter of the URL, e.g. "tab" of "offshoot://opensettings?tab=license"
        /// or "email" of "index.html#trial-request?trial-requested=true&amp;email=a%40b.example". An empty string
        /// when the URL or the parameter is missing.
        /// </summary>
        public static string GetUrlParameter(string url, string parameterName)
        {
            if (string.IsNullOrEmpty(url))
                return string.Empty;

            var queryStart = url.IndexOf('?');
            if (queryStart < 0)
                return string.Empty;

            var query = url.Substring(queryStart + 1);
            var fragmentStart = query.IndexOf('#');
            if (fragmentStart >= 0)
                query = query.Substring(0, fragmentStart);

            return HttpUtility.ParseQueryString(query)[parameterName] ?? string.Empty;
        }
    }
}
