/*
 * Runs an action on each item of any sequence, in the order the sequence yields them.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    internal static class EnumerableExtensions
    {
        internal static void ForEachItem<T>(this IEnumerable<T> self, Action<T> action) {
            foreach (var item in self) { 
                action(item);
            }
        }
    }
}
