/*
 * Converts a char sequence collection to byte codes and, during construction, aligns every pair to
 * fill a table whose entries are negated alignment scores. MDL then scores a set of names by its
 * most central member. The table holds each pair once under the name that string.Compare puts
 * first, and MDL orders its lookups the same way.
 */
using System;
using System.Collections.Generic;
using ARPPLib;
using MMLib3;


namespace WinARPP
{
    public class QuasialleleBundle
    {
        public PolynucleotideCollection<byte> Polynucleotides;
        /// <summary>
        /// The outer key is the name that string.Compare (culture-sensitive) ranks lower or equal,
        /// and the inner key is the other name; self pairs are included.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> distances;

        public Dictionary<string, Dictionary<string, double>> Distances
        {
            get { return distances; }
        }

        public QuasialleleBundle(PolynucleotideCollection<char> pc)
        {
            Polynucleotides = Converter.ToPolynucleotideByteCollection(pc);
            distances = computePairwiseDistances(Polynucleotides);
        }

        private static Dictionary<string, Dictionary<string, double>> computePairwiseDistances(PolynucleotideCollection<byte> pc)
        {
            GapProbabilities gp = new GapProbabilities();
            gp.OpenDeletionProbability = 0.0;
            gp.OpenInsertionProbability = 0.0;
            // One aligner is reused, with query and reference switched for each pair. Both gap
            // open probabilities are set to zero here.
            ByteComparerIndirectJC B = new ByteComparerIndirectJC(0.2,
                new GapScores(gp));
            PairwiseAligner<byte, byte> sc = new PairwiseAligner<byte, byte>(B);
            Dictionary<string, Dictionary<string, double>> scores =
                new Dictionary<string,Dictionary<string,double>>();
            foreach (Polynucleotide<byte> p1 in pc)
            {
                sc.SetQuery(p1);
                if (!scores.ContainsKey(p1.Name))
                {
                    scores.Add(p1.Name, new Dictionary<string, double>());
                }
                foreach (Polynucleotide<byte> p2 in pc)
                {
                    // Only names comparing equal to or above p1 are aligned, so n sequences need
                    // n(n+1)/2 alignments; 3 sequences need 6. A repeated name makes Add throw.
                    if (string.Compare(p1.Name, p2.Name) <= 0)
                    {
                        sc.SetReference(p2);
                        int[] sc_index = sc.FillScoreMatrix(false);
                        PolynucleotidePair<byte, byte> pair = sc.TraceBack(sc_index);
                        MutationList ml = MutationFinder.GetMutations(pair);
                        // A higher alignment score gives a smaller distance.
                        scores[p1.Name].Add(p2.Name, -sc.AlignmentScore);
                    }
                }
            }
            return scores;
        }

        /// <summary>
        /// For each member, finds its largest stored distance to any member, itself included, and
        /// returns the smallest of these maxima; maxima 5, 3 and 4 give 3. An empty block returns
        /// double.MaxValue, and a name not in the bundle throws.
        /// </summary>
        public double MDL(HashSet<string> block)
        {
            double min = double.MaxValue;
            foreach (string s in block)
            {
                double max = double.MinValue;
                foreach (string s2 in block)
                {
                    double dist;
                    // Lookup order matches how computePairwiseDistances stored each pair.
                    if (string.Compare(s, s2) > 0)
                    {
                        dist = distances[s2][s];
                    }
                    else
                    {
                        dist = distances[s][s2];
                    }
                    if (dist > max)
                    {
                        max = dist;
                    }
                }
                if (max < min)
                {
                    min = max;
                }
            }

            return min;
        }

        private static double lengthcutoff = 250;
    }
}
