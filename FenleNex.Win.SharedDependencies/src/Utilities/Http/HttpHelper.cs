using System;
using System.Linq;
using System.Text;
using System.Web;

namespace FenleNex.Win.SharedDependencies.Utilities.Http
{
    /// <summary>
    /// Builds request URLs and reads their parameters.
    /// </summary>
    public static class HttpHelper
    {
        /// <summary>
        /// The url with a query of the given name and value pairs, e.g.
        /// BuildGetRequest("http://localhost:8080/metadata", false, true, "uri", "file:///D:/A.mov").
        /// Names and values are escaped as asked.
        /// </summary>
        public static string BuildGetRequest(string url, bool escapeNames, bool escapeValues, params string[] namesAndValues)
        {
            var query = new StringBuilder();
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                query.Append(query.Length == 0 ? "?" : "&");
                query.Append(escapeNames ? Uri.EscapeDataString(namesAndValues[i]) : namesAndValues[i]);
                query.Append('=');
                query.Append(escapeValues ? Uri.EscapeDataString(namesAndValues[i + 1] ?? string.Empty) : namesAndValues[i + 1]);
            }

            return url + query;
        }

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
