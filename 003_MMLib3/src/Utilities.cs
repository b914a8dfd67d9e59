using System;
using System.IO;
using System.Linq;

namespace MMLib3
{
    public static class Utilities
    {
        /// <summary>
        /// Number of positions at which the two differ; a position that only the longer one has
        /// counts as a difference.
        /// </summary>
        public static double HammingDistance(char[] a, char[] b)
        {
            int d = 0;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                if (i >= a.Length || i >= b.Length || a[i] != b[i]) d++;
            return d;
        }

        /// <summary>
        /// Expected number of differing positions between two PMF sequences: the length of a
        /// minus the summed overlap of the PMFs at each position of a.
        /// </summary>
        public static double HammingDistance(double[][] a, double[][] b)
        {
            double d = a.Length;
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                    d -= a[i][j] * b[i][j];
            return d;
        }

        public static double[][] DeepCopy(double[][] x)
        {
            return x.Select(row => (double[])row.Clone()).ToArray();
        }

        public static Polynucleotide<double[]> DeepCopy(Polynucleotide<double[]> p)
        {
            return new Polynucleotide<double[]>(p.Name, DeepCopy(p.Seq), (byte[])p.Qual?.Clone());
        }

        /// <summary>
        /// Scales the vector at each position, in place, so that it sums to 1.
        /// </summary>
        public static void Normalize(Polynucleotide<double[]> p)
        {
            foreach (double[] v in p.Seq)
            {
                double sum = v.Sum();
                for (int j = 0; j < v.Length; j++) v[j] /= sum;
            }
        }

        /// <summary>
        /// Writes each layer of the matrix (last index) as a block of tab-separated rows, the
        /// blocks separated by a blank line.
        /// </summary>
        public static void WriteMatrixToDisk<T>(string fileName, T[,,] m)
        {
            using (StreamWriter sw = File.CreateText(fileName))
            {
                for (int k = 0; k < m.GetLength(2); k++)
                {
                    for (int i = 0; i < m.GetLength(0); i++)
                    {
                        for (int j = 0; j < m.GetLength(1); j++)
                            sw.Write((j > 0 ? "\t" : "") + m[i, j, k]);
                        sw.WriteLine();
                    }
                    sw.WriteLine();
                }
            }
        }

        public static bool HaveTheSameSequence(Polynucleotide<char> a, Polynucleotide<char> b)
        {
            return a.Seq.SequenceEqual(b.Seq);
        }
    }
}
