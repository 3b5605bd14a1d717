using System.Collections.Generic;
using UnityEngine;

namespace ExtensionMethods
{
    /// <summary>
    /// Random picks from lists, on Unity's random generator (so UnityEngine.Random.InitState seeds them too).
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>A random element of the list, or the default value when the list is empty.</summary>
        public static T GetRandomItem<T>(this IList<T> list)
        {
            // A null or empty list gives default(T), so callers cannot tell that apart from a
            // stored default item.
            if (list == null || list.Count == 0)
            {
                return default;
            }

            return list[Random.Range(0, list.Count)];
        }

        /// <summary>Shuffles the list in place (Fisher-Yates).</summary>
        public static void Shuffle<T>(this List<T> list)
        {
            if (list == null)
            {
                return;
            }

            for (var i = list.Count - 1; i > 0; i--)
            {
                // The int overload of Random.Range excludes its max, so i + 1 lets an element stay
                // where it is, keeping every order equally likely.
                var j = Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
