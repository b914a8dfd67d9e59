// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System;
using System.Collections.Generic;

namespace TBKMath
{
    /// <summary>
    /// Grows disjoint blocks one item at a time so as to raise the sum over blocks of the
    /// objective. The callers' objectives are negated description lengths, so a larger
    /// value is a shorter description.
    /// </summary>
    public class GreedyAggregator<T>
    {
        public List<HashSet<T>> Blocks { get; } = new List<HashSet<T>>();
        private List<double> scores = new List<double>();
        private Func<HashSet<T>, double> objective;

        public GreedyAggregator(Func<HashSet<T>, double> objective)
        {
            this.objective = objective;
        }

        /// <summary>
        /// Puts the item into the block, or a new block of its own, where it raises the total
        /// objective most. Returns false, leaving the item out, when no choice gives a finite objective
        /// (an objective that throws gives none).
        /// </summary>
        public bool Step(T item)
        {
            HashSet<T> best = new HashSet<T>() { item };
            double bestScore = evaluate(best);
            double bestGain = double.IsFinite(bestScore) ? bestScore : double.NegativeInfinity;
            int bestIndex = -1;
            for (int i = 0; i < Blocks.Count; i++)
            {
                HashSet<T> grown = new HashSet<T>(Blocks[i]) { item };
                double score = evaluate(grown);
                if (double.IsFinite(score) && score - scores[i] > bestGain)
                {
                    best = grown;
                    bestScore = score;
                    bestGain = score - scores[i];
                    bestIndex = i;
                }
            }
            if (double.IsNegativeInfinity(bestGain))
                return false;

            if (bestIndex < 0)
            {
                Blocks.Add(best);
                scores.Add(bestScore);
            }
            else
            {
                Blocks[bestIndex].Add(item);
                scores[bestIndex] = bestScore;
            }
            return true;
        }

        private double evaluate(HashSet<T> block)
        {
            try
            {
                return objective(block);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// One row per placed item: the item, then the index of its block.
        /// </summary>
        public List<string>[] ToTable()
        {
            Partition<T> partition = new Partition<T>();
            partition.Blocks.AddRange(Blocks);
            return partition.ToTable().ToArray();
        }
    }
}
