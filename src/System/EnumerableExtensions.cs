using System.Collections.Generic;
using System.Linq;

namespace System
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Null or no element.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> source) => source is null || !source.Any();

        /// <summary>
        /// The first item of each key, in their original order.
        /// </summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) => source.GroupBy(keySelector).Select(group => group.First());
    }
}
