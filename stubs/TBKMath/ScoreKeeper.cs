// Stands in for the maker's TBKMath library, which is not to be had: only the members the program calls.
using System;
using System.Collections.Generic;

namespace TBKMath
{
    /// <summary>
    /// Scored items kept in descending order of score, so index 0 is the best. Items of equal
    /// score keep the order they were added in.
    /// </summary>
    public class ScoreKeeper<T>
    {
        private List<ScoredObject<T>> items = new List<ScoredObject<T>>();

        public int Count
        {
            get { return items.Count; }
        }

        public ScoredObject<T> this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>
        /// The best item, or default(T) (null) when nothing has been added.
        /// </summary>
        public T TopItem
        {
            get { return items.Count > 0 ? items[0].Item : default(T); }
        }

        /// <summary>
        /// The best score, or negative infinity when nothing has been added, so that any score
        /// passes a "score >= TopScore - delta" test on an empty keeper.
        /// </summary>
        public double TopScore
        {
            get { return items.Count > 0 ? items[0].Score : double.NegativeInfinity; }
        }

        public void Add(T item, double score)
        {
            ScoredObject<T> so = new ScoredObject<T>();
            so.Item = item;
            so.Score = score;
            Add(so);
        }

        public void Add(ScoredObject<T> scored)
        {
            // Binary search for the first entry scoring strictly below the new one.
            int lo = 0, hi = items.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (items[mid].Score >= scored.Score)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            items.Insert(lo, scored);
        }

        /// <summary>
        /// Drops every entry scoring below TopScore - delta.
        /// </summary>
        public void Purge(double delta)
        {
            double bar = TopScore - delta;
            int keep = 0;
            while (keep < items.Count && items[keep].Score >= bar)
                keep++;
            items.RemoveRange(keep, items.Count - keep);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        /// <summary>
        /// Turns the scores, read as natural logs, into probabilities summing to 1. The order is
        /// unchanged.
        /// </summary>
        public void ExponentiateAndNormalize()
        {
            double top = TopScore;
            double sum = 0;
            foreach (ScoredObject<T> so in items)
            {
                so.Score = Math.Exp(so.Score - top);
                sum += so.Score;
            }
            foreach (ScoredObject<T> so in items)
                so.Score /= sum;
        }
    }
}
