// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System.Collections.Generic;

namespace TBKMath
{
    /// <summary>
    /// Disjoint blocks of items.
    /// </summary>
    public class Partition<T>
    {
        internal List<HashSet<T>> Blocks = new List<HashSet<T>>();

        /// <summary>
        /// The finest partition coarser than both: blocks of a and b that share an item are merged.
        /// </summary>
        public static Partition<T> Join(Partition<T> a, Partition<T> b)
        {
            Semipartition<T> all = new Semipartition<T>();
            foreach (HashSet<T> block in a.Blocks)
                all.AddBlock(block);
            foreach (HashSet<T> block in b.Blocks)
                all.AddBlock(block);
            Partition<T> join = new Partition<T>();
            join.Blocks.AddRange(all.MergeOverlappingBlocks().Blocks);
            return join;
        }

        /// <summary>
        /// One row per item: the item, then the index of its block.
        /// </summary>
        public List<List<string>> ToTable()
        {
            List<List<string>> table = new List<List<string>>();
            for (int i = 0; i < Blocks.Count; i++)
                foreach (T item in Blocks[i])
                    table.Add(new List<string>() { item.ToString(), i.ToString() });
            return table;
        }
    }
}
