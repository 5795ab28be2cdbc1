/*
 * Compares two lists element by element with default equality. Two nulls count as equal and one
 * null as unequal. A count mismatch returns false before any elements are compared.
 */
using System.Collections.Generic;
using System.Linq;

namespace Spot.Common.ExtensionMethods
{
    public static class IListExtension
    {
        public static bool EqualsAll<T>(this IList<T> a, IList<T> b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            if (a.Count != b.Count)
            {
                return false;
            }

            return a.SequenceEqual(b);
        }
    }
}
