using System;
using System.Collections.Generic;

namespace MMLib3
{
    /// <summary>
    /// A Polynucleotide pair.
    /// </summary>
    public class PolynucleotidePair<T,U>
    {
        public Polynucleotide<T> PolyNuc0;
        public Polynucleotide<U> PolyNuc1;

        public double AlignmentScore;
        /// <summary>
        /// Index[i] holds the positions in PolyNuc0 and PolyNuc1 aligned at column i. A negative
        /// value means a gap in that sequence.
        /// </summary>
        public int[][] Index;
        public double[] Score;
        /// <summary>
        /// Gets a dictionary of features, with the counts (number of instances) of each feature: gaps, matches, transitions, transversions.
        /// </summary>
        public Dictionary<GeneFeatures, int> Features;

        public PolynucleotidePair()
        {
            // NaN until a score is assigned.
            AlignmentScore = Double.NaN;
        }
        public PolynucleotidePair(Polynucleotide<T> p0, Polynucleotide<U> p1)
        {
            PolyNuc0 = p0;
            PolyNuc1 = p1;
            AlignmentScore = Double.NaN;
        }

        /// <summary>
        /// Creates a polynucleotide for which p0 and p1 have been prealigned.
        /// </summary>
        public static PolynucleotidePair<T,U> PrealignedPair(Polynucleotide<T> p0, Polynucleotide<U> p1)
        {
            PolynucleotidePair<T,U> p = new PolynucleotidePair<T,U>(p0, p1);
            // The column count comes from p0, and column i pairs position i of both sequences.
            p.Index = new int[p0.Seq.Length][];
            for (int i = 0; i < p.Index.Length; i++)
            {
                p.Index[i] = new int[] { i, i };
            }
            return p;
        }

        /// <summary>
        /// Calculates all contiguous gaps and returns a List<int>, where the int given equals the length
        /// of each contiguous gap, or sequence length (within the sum of lengths of the two constituent
        /// sequences) for which no sequence match exists.  Where the index is positive, the seqence is 
        /// polynucleotide 1, where the index is negative the sequence is polynucleotide 2.  While the sense
        /// of the index values may not be significant in use (and may not be stored that way), reference
        /// should be made to the PolynucleotidePair.Get* methods for determining amongst insertions in
        /// polynucleotide 1, insertions in polynucleotide 2, and total lengths of the two.
        /// </summary>
        public static List<int> CountGaps(PolynucleotidePair<T,U> pair)
        {
            List<int> locations = new List<int>();

            // Index must be set before calling; both constructors leave it null.
            int len = pair.Index.GetLength(0);
            bool valid = false, first0 = false, first1 = false;
            int i = 0;
            // Skip ahead to the first site with proper support.
            valid = true;
            // Columns are skipped until both sides are non-negative, so leading gaps are never
            // counted.
            for (; i < len; i++)
            {
                if (pair.Index[i][0] >= 0 && pair.Index[i][1] >= 0)
                {
                    valid = true;
                    break;
                }
            }
            if (!valid) return locations;
            // Gaps in PolyNuc0 count as negative lengths and gaps in PolyNuc1 as positive ones.
            // E.g. columns {0,0},{-1,1},{-1,2},{1,3},{2,-1},{3,4} give {-2, 1}. A gap still open
            // at the last column is not added.
            int length = 0;
            for (; i < pair.Index.Length; i++)
            {
                if (!first0 & !first1)
                {
                    if (pair.Index[i][0] < 0)
                    {
                        first0 = true;
                        length = -1;
                    }
                    else if (pair.Index[i][1] < 0)
                    {
                        first1 = true;
                        length = 1;
                    }
                }
                else if (first0)
                {
                    if (pair.Index[i][0] < 0) length--;
                    else if (pair.Index[i][1] >= 0)
                    {
                        first0 = false;
                        locations.Add(length);
                    }
                    else
                    {
                        // A gap in PolyNuc1 right after this one closes it and opens its own.
                        first0 = false;
                        first1 = true;
                        locations.Add(length);
                        length = 1;
                    }
                }
                else if (first1)
                {
                    if (pair.Index[i][1] < 0) length++;
                    else if (pair.Index[i][0] >= 0)
                    {
                        first1 = false;
                        locations.Add(length);
                    }
                    else
                    {
                        first1 = false;
                        first0 = true;
                        locations.Add(length);
                        length = -1;
                    }
                }
            }
            return locations;
        }
        /// <summary>
        /// Calculates all contiguous gaps and returns a List<int>, where the int given equals the length
        /// of each contiguous gap, or sequence length (within the sum of lengths of the two constituent
        /// sequences) for which no sequence match exists.  Where the index is positive, the seqence is 
        /// polynucleotide 1, where the index is negative the sequence is polynucleotide 2.  While the sense
        /// of the index values may not be significant in use (and may not be stored that way), reference
        /// should be made to the PolynucleotidePair.Get* methods for determining amongst insertions in
        /// polynucleotide 1, insertions in polynucleotide 2, and total lengths of the two.
        /// </summary>
        public List<int> CountGaps()
        {
            return CountGaps(this);
        }
    }
}
