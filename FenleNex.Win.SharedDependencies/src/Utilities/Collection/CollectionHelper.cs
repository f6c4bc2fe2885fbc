using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Collection
{
    public static class CollectionHelper
    {
        /// <summary>
        /// True when the item equals one of the values.
        /// </summary>
        public static bool In<T>(this T item, params T[] values)
        {
            return values != null && values.Contains(item);
        }

        /// <summary>
        /// True when the string equals one of the values under the given comparison.
        /// </summary>
        public static bool In(this string item, StringComparison comparison, params string[] values)
        {
            return values != null && values.Any(value => string.Equals(item, value, comparison));
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items.ToList())
            {
                action(item);
            }
        }
    }
}
