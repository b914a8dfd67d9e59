// Stands in for the maker's TBKMath library, which is not to be had: only the members the program calls.
using System.Collections.Generic;
using System.Linq;

namespace TBKMath
{
    public static class DictionarySorter<T>
    {
        /// <summary>
        /// Re-inserts the entries of d in descending order of value, so that enumerating d (and
        /// d.First()) gives the highest value first.
        /// </summary>
        public static void SortDictionary(Dictionary<T, double> d)
        {
            List<KeyValuePair<T, double>> sorted = d.OrderByDescending(kvp => kvp.Value).ToList();
            d.Clear();
            foreach (KeyValuePair<T, double> kvp in sorted)
                d.Add(kvp.Key, kvp.Value);
        }
    }
}
