using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Utilities.Collection
{
    public static class CollectionHelper
    {
        /// <summary>
        /// True when <paramref name="value"/> equals one of <paramref name="values"/>.
        /// </summary>
        public static bool In<T>(this T value, params T[] values)
        {
            return values.Contains(value, EqualityComparer<T>.Default);
        }

        /// <summary>
        /// Runs the action on each item in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
