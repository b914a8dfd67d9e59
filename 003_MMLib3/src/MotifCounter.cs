/*
 * Computes statistics on short nucleotide words in one character sequence: how often each
 * unambiguous word occurs, where a motif matches, and how matches spread along the sequence. It
 * also gives a running match score and converts between single-bit byte sequences and base-4
 * integers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MMLib3
{
    class MotifCounter
    {
        public static Dictionary<string, int> Count(Polynucleotide<char> p, int width)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // Width 0 counts the sequence characters found in NucleotideChars.Symbols and stores
            // the total under the empty key.
            if (width == 0)
            {
                int all = 0;
                for (int i = 0; i < p.Seq.Length; i++)
                {
                    if (NucleotideChars.Symbols.Contains(p.Seq[i]))
                    {
                        all++;
                    }
                }
                counts.Add("", all);
                return counts;
            }
            // Reads each of the Length - width + 1 windows with Subsequence using an inclusive end
            // index. Windows containing a non-symbol or ambiguous character are skipped.
            for (int iPos = 0; iPos < p.Seq.Length - width + 1; iPos++)
            {
                string word = new string(p.Subsequence(iPos, iPos + width - 1));
                if (areAllPure(word))
                {
                    if (!counts.ContainsKey(word))
                    {
                        counts.Add(word, 0);
                    }
                    counts[word]++;
                }
            }
            return counts;
        }
        public static double[] Transform(Polynucleotide<char> p, string motif, double pScore)
        {
            // Running score with the motif tiled from position 0, so position iPos is compared
            // with motif[iPos % width]. With motif AG, sequence AGTG and pScore 0.25, the values
            // are 0.75, 1.5, 1.25, 2.0. The sequence needs at least one base.
            double[] o = new double[p.Seq.Length];
            int motifWidth = motif.Length;
            o[0] = (p.Seq[0] == motif[0]) ? (1 - pScore) : (0 - pScore);
            for (int iPos = 1; iPos < p.Seq.Length; iPos++)
            {
                int motifPos = iPos % motifWidth;
                o[iPos] = o[iPos - 1] + ((p.Seq[iPos] == motif[motifPos]) ? (1 - pScore) : (0 - pScore));
            }
            return o;
        }
        private static bool areAllConsistent(string motif, string target)
        {
            // A target shorter than the motif never matches; target characters past the motif
            // length are ignored.
            if (target.Length < motif.Length)
            {
                return false;
            }
            for (int i = 0; i < motif.Length; i++)
            {
                if (!NucleotideChars.AreConsistent(motif[i], target[i]))
                {
                    return false;
                }
            }
            return true;
        }
        private static bool areAllPure(string target)
        {
            foreach (var c in target)
            {
                // A character passes only if it is in Symbols and has degeneracy zero or one.
                if (!NucleotideChars.Symbols.Contains(c) || NucleotideChars.Degeneracy(c) > 1)
                {
                    return false;
                }
            }
            return true;
        }
        public static List<int> Locations(Polynucleotide<char> p, string motif)
        {
            List<int> locations = new List<int>();
            for (int iPos = 0; iPos < p.Seq.Length - motif.Length + 1; iPos++)
            {
                string word = new string(p.Subsequence(iPos, motif.Length + iPos - 1));
                // Windows must be unambiguous themselves, while the motif may use any symbols that
                // NucleotideChars.AreConsistent accepts against them.
                if (areAllPure(word) && areAllConsistent(motif, word))
                {
                    locations.Add(iPos);
                }
            }
            return locations;
        }
        public static double[] Density(List<int> locations, int length, int width)
        {
            // Uses bins of width positions, plus one extra bin. Length 10 and width 4 give three
            // bins, and location 9 adds 0.25 to bin 2.
            int sub = length / width;
            double[] density = new double[sub + 1];
            foreach (int l in locations)
            {
                int iSub = l / width;
                density[iSub] += 1.0 / width;
            }
            return density;
        }
        public static double[] CumulativeDensity(List<int> locations, int length)
        {
            // locations must be ascending, distinct and below length. Positions before each
            // location get -baseline, each location gets 1 - baseline, and a prefix sum follows.
            // Length 4 with location 1 gives -0.25, 0.5, 0.5, 0.5, because positions after the
            // last location start at zero.
            double[] cumulative = new double[length];
            double baseline = locations.Count / (double)length;
            int iPos = 0;
            for (int i = 0; i < locations.Count; i++)
            {
                for (; iPos < locations[i]; iPos++)
                {
                    cumulative[iPos] = -baseline;
                }
                cumulative[iPos] = 1 - baseline;
                iPos++;
            }
            for (iPos = 1; iPos < length; iPos++)
            {
                cumulative[iPos] += cumulative[iPos - 1];
            }
            return cumulative;
        }
        public static int SeqToInt(byte[] seq)
        {
            int sum = 0;
            int n = seq.Count();
            for (int iPos = 0; iPos < n; iPos++)
            {
                // Bytes 1, 2, 4, 8 become digits 0 to 3, least significant first: [1, 4, 2] gives
                // 0 + 4·2 + 16·1 = 24.
                sum += (int)(Math.Pow(4, iPos) * Math.Log(seq[iPos], 2));
            }
            return sum;
        }
        public static byte[] intToSeq(int u, int width)
        {
            byte[] o = new byte[width];
            for (int iPos = 0; iPos < width; iPos++)
            {
                // Inverse of SeqToInt: 24 with width 3 gives [1, 4, 2].
                o[iPos] = (byte)Math.Pow(2, u % 4);
                u = u / 4;
            }
            return o;
        }
    }
}
