// Stands in for ScoreManager of TBKMath, the maker's math library, which is not to be had:
// keeps items with their scores and finds the best, with only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TBKMath
{
    /// <summary>
    /// Keeps each processed item with its score. Items scoring below the threshold are not kept;
    /// Purge drops those scoring more than delta below the best.
    /// </summary>
    public class ScoreManager<T>
    {
        double delta;
        double threshold;

        public Dictionary<T, double> Scores { get; private set; }

        public ScoreManager(double delta, double threshold)
        {
            this.delta = delta;
            this.threshold = threshold;
            Scores = new Dictionary<T, double>();
        }

        public void Process(T item, double score)
        {
            if (score >= threshold) Scores[item] = score;
        }

        /// <summary>
        /// The item with the highest score.
        /// </summary>
        public T ArgMax { get { return Scores.Aggregate((a, b) => b.Value > a.Value ? b : a).Key; } }

        public double MaxScore { get { return Scores.Values.Max(); } }

        public void Remove(T item)
        {
            Scores.Remove(item);
        }

        public void Purge()
        {
            double max = MaxScore;
            foreach (T item in Scores.Keys.ToArray())
                if (Scores[item] < max - delta) Scores.Remove(item);
        }
    }
}
