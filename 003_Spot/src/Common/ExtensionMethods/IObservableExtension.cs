/*
 * Runs an action on each item in enumeration order. An exception thrown by the action stops the
 * loop.
 */
using System;
using System.Collections.Generic;

namespace Spot.Common.ExtensionMethods
{
    public static class IObservableExtension
    {
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (T item in enumerable)
            {
                action(item);
            }
        }
    }
}
