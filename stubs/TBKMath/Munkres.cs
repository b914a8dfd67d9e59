// Stands in for the maker's TBKMath library (not to be had): only the members the program calls.
using System;

namespace TBKMath
{
    /// <summary>
    /// The assignment problem on a rectangular matrix of integer weights, solved for maximum
    /// weight matching by the Hungarian method. Rows and columns are the two sides of a
    /// bipartite graph; only cells of positive weight are edges.
    /// </summary>
    public class Munkres
    {
        private int[,] weights;

        public Munkres(int[,] weights)
        {
            this.weights = weights;
        }

        /// <summary>
        /// Returns the total weight of the matching and, for each row, its matched column, or -1
        /// when the row is unmatched.
        /// </summary>
        public Tuple<int, int[]> Run()
        {
            int rows = weights.GetLength(0), cols = weights.GetLength(1);
            int n = Math.Max(rows, cols);
            // Costs on a square matrix padded with zeros; potentials u, v; p[j] = row matched to column j (1-based).
            long[,] cost = new long[n + 1, n + 1];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    cost[i + 1, j + 1] = -Math.Max(weights[i, j], 0);
            long[] u = new long[n + 1], v = new long[n + 1];
            int[] p = new int[n + 1], way = new int[n + 1];
            for (int i = 1; i <= n; i++)
            {
                p[0] = i;
                int j0 = 0;
                long[] minv = new long[n + 1];
                bool[] used = new bool[n + 1];
                Array.Fill(minv, long.MaxValue);
                do
                {
                    used[j0] = true;
                    int i0 = p[j0], j1 = 0;
                    long delta = long.MaxValue;
                    for (int j = 1; j <= n; j++)
                    {
                        if (used[j])
                            continue;
                        long cur = cost[i0, j] - u[i0] - v[j];
                        if (cur < minv[j])
                        {
                            minv[j] = cur;
                            way[j] = j0;
                        }
                        if (minv[j] < delta)
                        {
                            delta = minv[j];
                            j1 = j;
                        }
                    }
                    for (int j = 0; j <= n; j++)
                    {
                        if (used[j])
                        {
                            u[p[j]] += delta;
                            v[j] -= delta;
                        }
                        else
                            minv[j] -= delta;
                    }
                    j0 = j1;
                } while (p[j0] != 0);
                do
                {
                    int j1 = way[j0];
                    p[j0] = p[j1];
                    j0 = j1;
                } while (j0 != 0);
            }

            int total = 0;
            int[] assignment = new int[rows];
            Array.Fill(assignment, -1);
            for (int j = 1; j <= cols; j++)
            {
                if (p[j] <= rows && weights[p[j] - 1, j - 1] > 0)
                {
                    assignment[p[j] - 1] = j - 1;
                    total += weights[p[j] - 1, j - 1];
                }
            }
            return Tuple.Create(total, assignment);
        }
    }
}
