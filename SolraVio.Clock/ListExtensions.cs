/*
 * Puts a matching item first by swapping it with the current first element, not by shifting;
 * returns false and changes nothing for a null or empty list or no match.
 */
using System;
using System.Collections.Generic;

namespace SolraVio.Clock
{
    internal static class ListExtensions
    {
        public static bool ToTop<T>(this List<T> list, T item) where T : IComparable
        {
            if (list == null || list.Count == 0)
            {
                return false;
            }
            int index = list.FindIndex(0, x => x.CompareTo(item) == 0);
            if (index < 0)
            {
                return false;
            }
            T tmp = list[0];
            list[0] = item;
            list[index] = tmp;
            return true;
        }
    }
}
