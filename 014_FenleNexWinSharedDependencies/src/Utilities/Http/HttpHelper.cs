using System;
using System.Linq;
using System.Text;

namespace FenleNex.Win.SharedDependencies.Utilities.Http
{
    /// <summary>
    /// Builds request URLs.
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
    }
}
