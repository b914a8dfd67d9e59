// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TBKMath
{
    /// <summary>
    /// A collection of blocks of items in which, unlike a partition, blocks may overlap.
    /// Enumeration gives the same HashSet instances as Blocks.
    /// </summary>
    public class Semipartition<T> : IEnumerable<HashSet<T>>
    {
        public List<HashSet<T>> Blocks { get; private set; } = new List<HashSet<T>>();

        public int NumberOfBlocks
        {
            get { return Blocks.Count; }
        }

        public void AddBlock(HashSet<T> block)
        {
            Blocks.Add(block);
        }

        /// <summary>
        /// Removes every block contained in another block; of several equal blocks the first is kept.
        /// </summary>
        public void PurgeSubblocks()
        {
            List<HashSet<T>> kept = new List<HashSet<T>>();
            for (int i = 0; i < Blocks.Count; i++)
            {
                bool sub = false;
                for (int j = 0; j < Blocks.Count && !sub; j++)
                {
                    if (i != j && Blocks[i].IsSubsetOf(Blocks[j]))
                        sub = Blocks[i].Count < Blocks[j].Count || j < i;
                }
                if (!sub)
                    kept.Add(Blocks[i]);
            }
            Blocks = kept;
        }

        /// <summary>
        /// Splits the blocks into those sharing an item with another block (Item1) and those
        /// disjoint from all others, which form a partition of their items (Item2).
        /// </summary>
        public Tuple<Semipartition<T>, Partition<T>> Decompose()
        {
            Dictionary<T, int> counts = new Dictionary<T, int>();
            foreach (HashSet<T> block in Blocks)
                foreach (T item in block)
                    counts[item] = counts.TryGetValue(item, out int c) ? c + 1 : 1;

            Semipartition<T> overlapping = new Semipartition<T>();
            Partition<T> disjoint = new Partition<T>();
            foreach (HashSet<T> block in Blocks)
            {
                if (block.All(item => counts[item] == 1))
                    disjoint.Blocks.Add(block);
                else
                    overlapping.AddBlock(block);
            }
            return Tuple.Create(overlapping, disjoint);
        }

        /// <summary>
        /// Returns a new semipartition whose blocks are the unions of the chains of overlapping
        /// blocks, so its blocks are disjoint.
        /// </summary>
        public Semipartition<T> MergeOverlappingBlocks()
        {
            int[] root = Enumerable.Range(0, Blocks.Count).ToArray();
            Func<int, int> find = null;
            find = i => root[i] == i ? i : (root[i] = find(root[i]));
            Dictionary<T, int> owner = new Dictionary<T, int>();
            for (int i = 0; i < Blocks.Count; i++)
            {
                foreach (T item in Blocks[i])
                {
                    if (owner.TryGetValue(item, out int j))
                        root[find(i)] = find(j);
                    else
                        owner.Add(item, i);
                }
            }

            Dictionary<int, HashSet<T>> merged = new Dictionary<int, HashSet<T>>();
            Semipartition<T> result = new Semipartition<T>();
            for (int i = 0; i < Blocks.Count; i++)
            {
                if (!merged.TryGetValue(find(i), out HashSet<T> block))
                {
                    block = new HashSet<T>();
                    merged.Add(find(i), block);
                    result.AddBlock(block);
                }
                block.UnionWith(Blocks[i]);
            }
            return result;
        }

        public IEnumerator<HashSet<T>> GetEnumerator()
        {
            return Blocks.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
