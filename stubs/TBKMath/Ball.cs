// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TBKMath
{
    /// <summary>
    /// A set of elements around a center element, with the radius under a metric.
    /// </summary>
    public class Ball<T>
    {
        public delegate double Metric(T a, T b);

        public T Center { get; private set; }
        public List<T> Elements { get; private set; }
        public double Radius { get; private set; }
        public T MostDistantElement { get; private set; }

        private Ball(List<T> elements, Metric metric)
        {
            Elements = elements;
            // The center is the element whose farthest fellow element is nearest.
            Radius = double.MaxValue;
            foreach (T candidate in elements)
            {
                T far = candidate;
                double r = 0;
                foreach (T el in elements)
                {
                    double d = metric(candidate, el);
                    if (d > r)
                    {
                        r = d;
                        far = el;
                    }
                }
                if (r < Radius)
                {
                    Radius = r;
                    Center = candidate;
                    MostDistantElement = far;
                }
            }
        }

        /// <summary>
        /// Clusters the elements into nBalls balls, starting from centers picked farthest-first.
        /// </summary>
        public static Tuple<List<Ball<T>>, bool, int> Cluster2FixedNumberOfBalls(List<T> elements, Metric metric, int nBalls, int maxIterations)
        {
            List<T> centers = new List<T>();
            if (elements.Count > 0)
                centers.Add(elements[0]);
            while (centers.Count < Math.Min(nBalls, elements.Count))
                centers.Add(elements.Where(el => !centers.Contains(el)).OrderByDescending(el => centers.Min(c => metric(c, el))).First());
            return iterate(elements, centers, metric, maxIterations);
        }

        /// <summary>
        /// Clusters the elements of the given balls, starting from their centers; empty balls are dropped.
        /// </summary>
        public static Tuple<List<Ball<T>>, bool, int> Cluster2FixedNumberOfBalls(List<T>[] initialBalls, Metric metric, int maxIterations)
        {
            List<T> centers = initialBalls.Where(b => b.Count > 0).Select(b => new Ball<T>(b, metric).Center).ToList();
            return iterate(initialBalls.SelectMany(b => b).ToList(), centers, metric, maxIterations);
        }

        /// <summary>
        /// Assigns each element to its nearest center and re-centers each ball, until the centers
        /// stay put (converged) or maxIterations rounds are done; a ball left empty is dropped.
        /// </summary>
        private static Tuple<List<Ball<T>>, bool, int> iterate(List<T> elements, List<T> centers, Metric metric, int maxIterations)
        {
            EqualityComparer<T> eq = EqualityComparer<T>.Default;
            List<Ball<T>> balls = new List<Ball<T>>();
            for (int iteration = 1; iteration <= maxIterations; iteration++)
            {
                List<T>[] members = centers.Select(c => new List<T>()).ToArray();
                foreach (T el in elements)
                {
                    int nearest = centers.FindIndex(c => eq.Equals(c, el));
                    if (nearest < 0)
                        nearest = Enumerable.Range(0, centers.Count).OrderBy(k => metric(centers[k], el)).First();
                    members[nearest].Add(el);
                }
                balls = members.Where(m => m.Count > 0).Select(m => new Ball<T>(m, metric)).ToList();
                List<T> newCenters = balls.Select(b => b.Center).ToList();
                if (newCenters.SequenceEqual(centers, eq))
                    return Tuple.Create(balls, true, iteration);
                centers = newCenters;
            }
            return Tuple.Create(balls, false, maxIterations);
        }
    }
}
