/*
 * Builds a binary tree by repeatedly merging the two closest sequence profiles, measured by
 * Hamming distance. Scores are kept as negated distances in a ScoreManager keyed by "name|name"
 * strings, so the highest score is the closest pair. Each merge makes a count-weighted consensus
 * profile named C1, C2 and so on, links the two nodes under a new parent and rescores the
 * consensus against every profile still unmerged. The lookup, counts and trees dictionaries must
 * stay in step, because all three are indexed by the same names.
 */
using System;
using System.Linq;
using TBKMath;
using System.Collections.Generic;

namespace MMLib3
{
    public static class HierarchicalClusterer
    {
        public static Tree<bool> Cluster(PolynucleotideCollection<double[]> pc)
        {
            // Cluster sizes per name; each leaf starts at 1, and a consensus gets the sum of its
            // two parts.
            Dictionary<string, double> counts = new Dictionary<string, double>();
            foreach (Polynucleotide<double[]> p in pc)
            { counts.Add(p.Name, 1.0); }

            Dictionary<string, double> dists = new Dictionary<string, double>();

            Dictionary<string, Tree<bool>> trees = new Dictionary<string, Tree<bool>>();
            foreach (Polynucleotide<double[]> p in pc)
            { trees.Add(p.Name, new Tree<bool> { Name = p.Name }); }

            ScoreManager<string> sm = new ScoreManager<string>(double.MaxValue, double.MinValue);

            foreach (Polynucleotide<double[]> p in pc)
            {
                foreach (Polynucleotide<double[]> p2 in pc)
                {
                    // Stopping at p itself pairs each sequence only with those listed before it,
                    // so each unordered pair is scored once and no sequence is paired with itself.
                    if (p == p2) { break; }
                    sm.Process(p.Name + '|' + p2.Name, -Utilities.HammingDistance(p.Seq, p2.Seq));
                }
            }

            // Holds only the profiles not yet merged; the loop ends once a single entry remains,
            // since no pairs are left to score.
            Dictionary<string, Polynucleotide<double[]>> lookup = new Dictionary<string, Polynucleotide<double[]>>();
            foreach (Polynucleotide<double[]> p in pc) { lookup.Add(p.Name, p); }

            // i keeps track of new consensus nodes
            int i = 1;

            while (sm.Scores.Count > 0)
            {
                string[] toMerge = sm.ArgMax.Split('|');
                Polynucleotide<double[]> consensus = getConsensus(lookup[toMerge[0]], lookup[toMerge[1]], counts[toMerge[0]], counts[toMerge[1]]);
                consensus.Name = "C" + i;
                counts.Add(consensus.Name, counts[toMerge[0]] + counts[toMerge[1]]);

                trees.Add(consensus.Name, new Tree<bool> { Name = consensus.Name });

                i += 1;

                dists.Add(toMerge[0] + '|' + toMerge[1] + '=' + consensus.Name, -sm.MaxScore);
                // Each child's branch is the merge distance scaled by the other side's share of
                // the count. For example, merging A (count 1) with B (count 3) at distance 4 gives
                // A 4·3/4 = 3 and B 4·1/4 = 1.
                trees[toMerge[0]].BranchLength = -sm.MaxScore * (counts[toMerge[1]] / (counts[toMerge[0]] + counts[toMerge[1]]));
                trees[toMerge[1]].BranchLength = -sm.MaxScore * (counts[toMerge[0]] / (counts[toMerge[0]] + counts[toMerge[1]]));

                trees[toMerge[0]].Parent = trees[consensus.Name];
                trees[toMerge[1]].Parent = trees[consensus.Name];
                trees[consensus.Name].Children = new List<Tree<bool>> { trees[toMerge[0]], trees[toMerge[1]] };

                // The keys are copied to an array first, because scores are removed inside the
                // loop.
                foreach (string x in sm.Scores.Keys.ToArray())
                {
                    string[] split = x.Split('|');
                    // Any pair that involves either merged name is dropped, since those names no
                    // longer stand for live clusters.
                    if (split[0] == toMerge[0] || split[0] == toMerge[1] || split[1] == toMerge[0] || split[1] == toMerge[1])
                    {
                        if (sm.Scores.ContainsKey(x))
                        { sm.Remove(x); }
                    }
                }

                lookup.Remove(toMerge[0]);
                lookup.Remove(toMerge[1]);
                foreach (KeyValuePair<string, Polynucleotide<double[]>> kvp in lookup)
                {
                    // The new consensus is scored against each remaining profile before it joins
                    // the lookup, so it is never paired with itself.
                    sm.Process(kvp.Key + '|' + consensus.Name, -Utilities.HammingDistance(kvp.Value.Seq, consensus.Seq));
                }
                lookup.Add(consensus.Name, consensus);
            }

            // With no input sequences, trees is empty and Last throws; with one sequence, its own
            // leaf is returned.
            return trees.Last().Value;
        }

        /// <summary>
        /// Averages the collection column by column. When the lengths differ, the result is
        /// returned without being filled.
        /// </summary>
        static Polynucleotide<double[]> getConsensus(PolynucleotideCollection<double[]> pc)
        {
            Polynucleotide<double[]> dest = new Polynucleotide<double[]>("consensus", pc.MaxLength);
            if (!pc.HasUniformLength()) { return dest; }
            for (int i = 0; i < pc.MaxLength; i++)
            {
                foreach (Polynucleotide<double[]> p in pc)
                {
                    for (int j = 0; j < NucleotidePMFs.Dim; j++)
                    {
                        dest.Seq[i][j] += p.Seq[i][j];
                    }
                }
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    dest.Seq[i][j] /= pc.Count;
                }
            }
            return dest;
        }

        static Polynucleotide<double[]> getConsensus(Polynucleotide<double[]> p1, Polynucleotide<double[]> p2, double w1, double w2)
        {
            Polynucleotide<double[]> dest = new Polynucleotide<double[]>("consensus", p1.Seq.Length);
            // When the lengths differ, the new placeholder is returned without any mixing.
            if (p1.Seq.Length != p2.Seq.Length) { return dest; }

            // The weights are normalised to fractions. For example, w1 = 1 and w2 = 3 give c1 =
            // 0.25 and c2 = 0.75, so the larger cluster pulls the consensus toward its own
            // profile.
            double c1 = w1 / (w1 + w2);
            double c2 = 1 - c1;
            for (int i = 0; i < p1.Seq.Length; i++)
            {
                // Each row is allocated here, so the += below starts from zero.
                dest.Seq[i] = new double[NucleotidePMFs.Dim];
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    dest.Seq[i][j] += (p1.Seq[i][j] * c1) + (p2.Seq[i][j] * c2);
                }
            }

            return dest;
        }
    }
}
