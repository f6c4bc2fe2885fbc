using System;
using System.Collections.Generic;

namespace ExecutionLogging;

/// <summary>
/// List.ForEach for the IList properties of the reports.
/// </summary>
internal static class ListExtensions
{
    public static void ForEach<T>(this IList<T> list, Action<T> action)
    {
        foreach (T item in list)
        {
            action(item);
        }
    }
}
