/*
 * Converts between DateTime and the string form used by legacy date elements.
 */
namespace FenleNex.Win.SharedDependencies.MHL.Legacy
{
    public static class XmlmodelHelper
    {
        public static string ToUniversalSortableDateTimeString(this DateTime theValue)
        {
            // The "s" format carries no zone, so a literal Z is appended without converting the
            // value's Kind. For example, 2017-03-29 14:53:21 becomes 2017-03-29T14:53:21Z.
            return string.Format("{0:s}Z", theValue);
        }
        public static DateTime ToUniversalSortableDateTime(this string theValue)
        {
            // DateTime.Parse converts a trailing Z into local time. It throws on null or
            // unparseable text.
            return DateTime.Parse(theValue);
        }
    }
}
