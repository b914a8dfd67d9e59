/*
 * Reads and writes per-read V and J gene probability lists as text, and sums entries sharing the
 * part of the name before '*'. It enumerates V–J pairings above a threshold and writes
 * tab-separated tables of pairwise CDR3 comparisons. It also marks name pairs sharing a metaclan,
 * computes ROC rows and merges overlapping name groups. The methods are independent static calls
 * that share only the static gap and threshold settings. CompareCDR3s needs a marginals
 * dictionary, such as ReadMarginalsFromString returns, holding every query name in the summary
 * collection. CoMetaclanal takes the member lists that ReadMetaclans builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using ARPPLib;
using TBKMath;
using MathNet.Numerics.Distributions;
using MMLib3;

using System.IO;

namespace WinARPP
{
    /// <summary>
    /// Static fields of a generic class are separate for each constructed type, so setting
    /// Threshold on one ClanHelper&lt;T,U&gt; leaves it unchanged for other type arguments.
    /// </summary>
    public static class ClanHelper<T,U>
    {
        /// <summary>
        /// The product of a summed V probability and a summed J probability must be strictly
        /// greater than this for GetClanTypes to emit that pairing.
        /// </summary>
        public static double Threshold = 0.001;
        /// <summary>
        /// CompareCDR3s takes logs of these: log(0.02) ≈ -3.91 to open an insertion or deletion,
        /// and log(0.9) ≈ -0.105 for each position that continues it.
        /// </summary>
        private static double probOpen = 0.02;
        private static double probContinue = 0.9;
        private static double theta = 0.05;
        private static double mutationMultiplier = 1.0;

        /// <summary>
        /// Parses one record per line: name, a tab, then "V list|J list", where each list is
        /// "gene,prob;" pairs. A line with no tab throws, a record with no '|' (NULL, for a read
        /// without marginals) is passed over, and a repeated name or gene throws on Add.
        /// </summary>
        public static Dictionary<string, ParsedARMarginals> ReadMarginalsFromString(string input)
        {
            Dictionary<string, ParsedARMarginals> marginals = new Dictionary<string, ParsedARMarginals>();
            // Lines are split on '\n' only; Trim drops a trailing '\r' from Windows line ends, and
            // blank lines are skipped.
            string[] lines = input.Split('\n');
            foreach (string l in lines)
            {
                string l2 = l.Trim();
                if (l2.Length == 0)
                {
                    continue;
                }
                string[] pieces = l2.Split('\t');
                string[] subpieces = pieces[1].Split('|');
                if (subpieces.Length < 2)
                {
                    continue;
                }
                Dictionary<string, double> V = new Dictionary<string, double>();
                // Each pair ends with ';', so "A,0.7;B,0.3;" splits into "A,0.7", "B,0.3" and "".
                // The loop stops at the first empty piece, which also drops any pairs after a ";;"
                // in the middle.
                string[] vals = subpieces[0].Split(';');
                foreach (string s in vals)
                {
                    if (s.Length == 0)
                    {
                        break;
                    }
                    string[] thispair = s.Split(',');
                    // A piece without ',' throws on thispair[1]. The value is parsed with the
                    // invariant culture, so '.' is the decimal point whatever the machine's
                    // locale.
                    V.Add(thispair[0], double.Parse(thispair[1], CultureInfo.InvariantCulture));
                }
                Dictionary<string, double> J = new Dictionary<string, double>();
                vals = subpieces[1].Split(';');
                foreach (string s in vals)
                {
                    if (s.Length == 0)
                    {
                        break;
                    }
                    string[] thispair = s.Split(',');
                    J.Add(thispair[0], double.Parse(thispair[1], CultureInfo.InvariantCulture));
                }
                marginals.Add(pieces[0], new ParsedARMarginals() { VMarginals = V, JMarginals = J});
            }
            return marginals;
        }

        /// <summary>
        /// Builds only the text after the tab of a ReadMarginalsFromString line; a name and a tab
        /// must come first for it to be read back. Null gives "NULL", which the reader skips
        /// because it has no '|'.
        /// </summary>
        public static string WriteGeneUseageInfo(ParsedARMarginals marginals)
        {
            if (marginals == null)
            {
                return "NULL";
            }
            StringBuilder sb = new StringBuilder();
            Dictionary<string, double> marg = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kvp in marginals.VMarginals)
            {
                // Only the text before the first '*' is kept, so entries "A*01" at 0.6 and "A*02"
                // at 0.2 sum to A at 0.8. A name with no '*' stays whole.
                string name = kvp.Key.Split('*')[0];
                if (!marg.ContainsKey(name))
                {
                    marg.Add(name, 0);
                }
                marg[name] += kvp.Value;
            }
            Dictionary<string, double> margJ = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kvp in marginals.JMarginals)
            {
                string name = kvp.Key.Split('*')[0];
                if (!margJ.ContainsKey(name))
                {
                    margJ.Add(name, 0);
                }
                margJ[name] += kvp.Value;
            }
            foreach (KeyValuePair<string, double> kvp in marg)
            {
                // Values use the invariant number format, so a decimal comma never meets the ','
                // between name and value, and ReadMarginalsFromString reads them back alike.
                sb.Append(kvp.Key + "," + kvp.Value.ToString(CultureInfo.InvariantCulture) + ";");
            }
            // The '|' is written even when a list is empty; for example, no J entries gives
            // "A,0.8;|".
            sb.Append("|");
            foreach (KeyValuePair<string, double> kvp in margJ)
            {
                sb.Append(kvp.Key + "," + kvp.Value.ToString(CultureInfo.InvariantCulture) + ";");
            }
            return sb.ToString();
        }

        public static List<ClanType> GetClanTypes(ParsedARMarginals marginals)
        {
            List<ClanType> types = new List<ClanType>();
            // Null marginals give an empty list, matching the "NULL" record the writer emits.
            if (marginals == null)
            {
                return types;
            }
            Dictionary<string, double> marg = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kvp in marginals.VMarginals)
            {
                string name = kvp.Key.Split('*')[0];
                if (!marg.ContainsKey(name))
                {
                    marg.Add(name, 0);
                }
                marg[name] += kvp.Value;
            }
            Dictionary<string, double> margJ = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kvp in marginals.JMarginals)
            {
                string name = kvp.Key.Split('*')[0];
                if (!margJ.ContainsKey(name))
                {
                    margJ.Add(name, 0);
                }
                margJ[name] += kvp.Value;
            }
            // Every summed V is paired with every summed J. For example, 0.05 × 0.03 = 0.0015
            // passes the 0.001 threshold and makes a type, while 0.02 × 0.04 = 0.0008 does not.
            foreach (KeyValuePair<string, double> kvpv in marg)
            {
                foreach (KeyValuePair<string, double> kvpj in margJ)
                {
                    if (kvpv.Value * kvpj.Value > Threshold)
                    {
                        ClanType newType = new ClanType();
                        newType.CDR3Length = -1;
                        newType.VGene = kvpv.Key;
                        newType.JGene = kvpj.Key;
                        types.Add(newType);
                    }
                }
            }
            return types;
        }

        /// <summary>
        /// Row 0 is the header of Metaclans.txt; below it column 0 holds the member name and column
        /// 1 the integer metaclan number. A name listed under several numbers joins each of those
        /// metaclans.
        /// </summary>
        public static Dictionary<int, List<string>> ReadMetaclans(Table table)
        {
            Dictionary<int, List<string>> metaclans = new Dictionary<int, List<string>>();
            for (int i = 1; i < table.NRows; ++i)
            {
                // int.Parse uses the current culture and throws on a cell that is not an integer.
                int mcnum = int.Parse(table.Data[i, 1]);
                if (!metaclans.ContainsKey(mcnum))
                {
                    metaclans.Add(mcnum, new List<string>());
                }
                metaclans[mcnum].Add(table.Data[i, 0]);
            }
            return metaclans;
        }

        /// <summary>
        /// Writes one tab-separated line per pair of summaries with these columns: both names, each
        /// read's substitutions per base, their combined divergence, and both CDR3 lengths. Then
        /// come three alignment scores, the per-position substitution fraction and the V–J overlap
        /// product. Numbers use current-culture ToString.
        /// </summary>
        public static void CompareCDR3s(ARPPSummaryCollection asc, 
            Dictionary<string, ParsedARMarginals> marginals, string fileName)
        {
            List<string> names = new List<string>();
            Dictionary<string, string> cdr3s = new Dictionary<string, string>();
            Dictionary<string, double> scaledDivs = new Dictionary<string, double>();
            Dictionary<string, int> divs = new Dictionary<string, int>();
            Dictionary<string, int> sites = new Dictionary<string, int>();
            Dictionary<string, string> vGene = new Dictionary<string, string>();
            Dictionary<string, string> jGene = new Dictionary<string, string>();
            Dictionary<string, double> vProb = new Dictionary<string, double>();
            Dictionary<string, double> jProb = new Dictionary<string, double>();
            

            // Query names must be unique or Add throws. A TotalBases of 0 makes the scaled
            // divergence NaN or infinity.
            for (int i = 0; i < asc.Count; ++i)
            {
                names.Add(asc[i].QueryName);
                cdr3s.Add(asc[i].QueryName, asc[i].CDR3);
                scaledDivs.Add(asc[i].QueryName, ((double)asc[i].Mutations.TotalSubstitutions) / (double)asc[i].Mutations.TotalBases);
                divs.Add(asc[i].QueryName, asc[i].Mutations.TotalSubstitutions);
                sites.Add(asc[i].QueryName, asc[i].Mutations.TotalBases);
                vGene.Add(asc[i].QueryName, asc[i].RearrangPars.VGeneSegmentName.Split('*')[0]);
                jGene.Add(asc[i].QueryName, asc[i].RearrangPars.JGeneSegmentName.Split('*')[0]);
                vProb.Add(asc[i].QueryName, asc[i].VProbs[1]);
                jProb.Add(asc[i].QueryName, asc[i].JProbs[1]);
            }

            // Each CDR3 letter string becomes a byte-coded sequence named by its query, giving one
            // sequence per summary.
            PolynucleotideCollection<byte> pc = new PolynucleotideCollection<byte>();
            foreach (KeyValuePair<string, string> kvp in cdr3s)
            {
                Polynucleotide<byte> temp = new Polynucleotide<byte>(kvp.Key, Converter.ToBytes(kvp.Value.ToArray()));
                pc.AddMember(temp);
            }
            List<string> toWrite;
            double p1v, p2v, med, dm, vmprod, jmprod;
            int[] sc_index;
            PolynucleotidePair<byte, byte> pair;
            {
                // Gap scores are logs of the static probabilities; each pair's aligner is built
                // over this comparer.
                GapScores gs = new GapScores();
                gs.OpenInsertionScore = Math.Log(probOpen);
                gs.OpenDeletionScore = Math.Log(probOpen);
                gs.ContinueInsertionScore = Math.Log(probContinue);
                gs.ContinueDeletionScore = Math.Log(probContinue);
                ByteComparerIndirectJC B = new ByteComparerIndirectJC(0.1, gs);
                PairwiseAligner<byte, byte> sc;
                HypergeometricDistribution hyper = new HypergeometricDistribution();
                using (StreamWriter sw = File.CreateText(fileName))
                {
                    foreach (Polynucleotide<byte> p1 in pc)
                    {
                        B.SetQuery(p1);
                        p1v = scaledDivs[p1.Name];
                        foreach (Polynucleotide<byte> p2 in pc)
                        {
                            // The inner loop stops on reaching p1 itself, so p1 is paired only
                            // with sequences before it. Each unordered pair is written once, no
                            // sequence is paired with itself, and the first sequence leads no
                            // line.
                            if (p1 == p2)
                            {
                                break;
                            }
                            toWrite = new List<string>();
                            toWrite.Add(p1.Name);
                            toWrite.Add(p2.Name);
                            toWrite.Add(p1v.ToString());
                            p2v = scaledDivs[p2.Name];
                            // Example: p1v = 0.1 and p2v = 0.2 give 0.3 - 4·0.02/3 ≈ 0.2733.
                            med = p1v + p2v - (4 * p1v * p2v / 3.0);
                            toWrite.Add(p2v.ToString());
                            toWrite.Add(med.ToString());
                            toWrite.Add(p1.Seq.Length.ToString());
                            toWrite.Add(p2.Seq.Length.ToString());
                            // When both reads have zero divergence, the comparer distance becomes
                            // 2 over the total length; two 30-base CDR3s give 2/60 ≈ 0.033. This
                            // way Distance is never set to zero here.
                            if (med == 0)
                            {
                                B.Distance = 2.0 / (p1.Seq.Length + p2.Seq.Length);
                            }
                            else
                            {
                                B.Distance = med;
                            }

                            // B keeps p1 as query from the outer loop and now takes p2 as
                            // reference. Distance must already be set for this pair before the new
                            // aligner is built on B.
                            B.SetReference(p2);
                            sc = new PairwiseAligner<byte, byte>(B);
                            sc.SetFirstColumn();
                            sc.SetFirstRow(NucleotideEncoding<byte>.LogPi);
                            sc_index = sc.FillScoreMatrix(false);
                            // The cell returned by the fill is overwritten with the last row and
                            // column, so traceback always starts from the ends of both sequences.
                            sc_index[0] = p1.Seq.Length - 1;
                            sc_index[1] = p2.Seq.Length - 1;
                            pair = sc.TraceBack(sc_index);
                            // The three score columns are: the negated score per alignment column;
                            // the score minus each sequence's length times LogPi; and that
                            // difference per alignment column.
                            toWrite.Add((-sc.AlignmentScore / pair.Index.Length).ToString());
                            toWrite.Add((sc.AlignmentScore - p1.Seq.Length * NucleotideEncoding<byte>.LogPi - p2.Seq.Length * NucleotideEncoding<byte>.LogPi).ToString());
                            toWrite.Add(((sc.AlignmentScore - p1.Seq.Length * NucleotideEncoding<byte>.LogPi - p2.Seq.Length * NucleotideEncoding<byte>.LogPi) / pair.Index.Length).ToString());
                            // With equal lengths, the traced alignment is replaced by a diagonal
                            // map from position i to i, so dm counts substitutions per base with
                            // no gaps. Unequal lengths give dm = 1.0.
                            if (p1.Seq.Length == p2.Seq.Length)
                            {
                                pair.Index = new int[p1.Seq.Length][];
                                for (int i = 0; i < p1.Seq.Length; ++i)
                                {
                                    pair.Index[i] = new int[] { i, i };
                                }
                                MutationList ml = MutationFinder.GetMutations(pair);
                                dm = ((double)ml.TotalSubstitutions) / ml.TotalBases;
                            }
                            else
                            {
                                dm = 1.0;
                            }
                            toWrite.Add(dm.ToString());
                            // V overlap is the sum, over full entry names present in both reads,
                            // of the product of their probabilities. For example, {A*01:0.5,
                            // B*01:0.5} and {A*01:1} give 0.5. J overlap is built the same way,
                            // and the column holds the product of the two. Both names must be keys
                            // in marginals, or the lookup throws.
                            vmprod = 0;
                            foreach (KeyValuePair<string, double> v1 in marginals[p1.Name].VMarginals)
                            {
                                if (marginals[p2.Name].VMarginals.ContainsKey(v1.Key))
                                {
                                    vmprod += marginals[p2.Name].VMarginals[v1.Key] * v1.Value;
                                }
                            }
                            jmprod = 0;
                            foreach (KeyValuePair<string, double> j1 in marginals[p1.Name].JMarginals)
                            {
                                if (marginals[p2.Name].JMarginals.ContainsKey(j1.Key))
                                {
                                    jmprod += marginals[p2.Name].JMarginals[j1.Key] * j1.Value;
                                }
                            }
                            toWrite.Add((vmprod * jmprod).ToString());

                            // Joins the columns with tabs, with no trailing tab, and ends the
                            // line.
                            sw.Write(toWrite[0]);
                            for (int i = 1; i < toWrite.Count; ++i)
                            {
                                sw.Write("\t" + toWrite[i]);
                            }
                            sw.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one line for every ordered pair, self pairs included, so n reads give n·n lines.
        /// The third column is "2.0" when CDR3 lengths differ; otherwise it is substitutions per
        /// base over a diagonal position map.
        /// </summary>
        public static void CompareCDR3sSimple(ARPPSummaryCollection asc,
            string fileName)
        {
            List<string> names = new List<string>();
            Dictionary<string, string> cdr3s = new Dictionary<string, string>();
            Dictionary<string, double> scaledDivs = new Dictionary<string, double>();
            Dictionary<string, int> divs = new Dictionary<string, int>();
            Dictionary<string, int> sites = new Dictionary<string, int>();


            for (int i = 0; i < asc.Count; ++i)
            {
                names.Add(asc[i].QueryName);
                cdr3s.Add(asc[i].QueryName, asc[i].CDR3);
                scaledDivs.Add(asc[i].QueryName, ((double)asc[i].Mutations.TotalSubstitutions) / (double)asc[i].Mutations.TotalBases);
                divs.Add(asc[i].QueryName, asc[i].Mutations.TotalSubstitutions);
                sites.Add(asc[i].QueryName, asc[i].Mutations.TotalBases);
            }

            PolynucleotideCollection<byte> pc = new PolynucleotideCollection<byte>();
            foreach (KeyValuePair<string, string> kvp in cdr3s)
            {
                Polynucleotide<byte> temp = new Polynucleotide<byte>(kvp.Key, Converter.ToBytes(kvp.Value.ToArray()));
                pc.AddMember(temp);
            }
            {
                using (StreamWriter sw = File.CreateText(fileName))
                {
                    foreach (Polynucleotide<byte> p1 in pc)
                    {
                        // One array serves every p2 of this p1; columns 1 and 2 are overwritten
                        // before each write.
                        string[] toWrite = new string[3];
                        toWrite[0] = p1.Name;
                        foreach (Polynucleotide<byte> p2 in pc)
                        {
                            toWrite[1] = p2.Name;
                            if (p1.Seq.Length != p2.Seq.Length)
                            {
                                toWrite[2] = "2.0";
                            }
                            else
                            {
                                PolynucleotidePair<byte, byte> pair = new PolynucleotidePair<byte, byte>(p1, p2);
                                pair.Index = new int[p1.Seq.Length][];
                                for (int i = 0; i < pair.Index.Length; ++i)
                                {
                                    pair.Index[i] = new int[] { i, i };
                                }
                                MutationList ml = MutationFinder.GetMutations(pair);
                                toWrite[2] = (((double)ml.TotalSubstitutions) / (ml.TotalBases)).ToString();
                            }
                            sw.Write(toWrite[0]);
                            for (int i = 1; i < toWrite.Length; ++i)
                            {
                                sw.Write("\t" + toWrite[i]);
                            }
                            sw.WriteLine();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each row holds the columns of the ROC file's header: the cutoff, TP, TN, FP, FN, the
        /// errors FP+FN, the false positive rate and the true positive rate. A score above the
        /// cutoff is called positive, so label 0 there is a false positive (kept in trueNeg) and
        /// label 0 at or below it a true negative (kept in falsePos).
        /// </summary>
        public static List<double[]> ComputeROCCurve(List<Tuple<double, int>> data,
            int numsteps)
        {
            List<double[]> toReturn = new List<double[]>();
            double minScore = double.MaxValue;
            double maxScore = double.MinValue;
            foreach (Tuple<double, int> t in data)
            {
                if (t.Item1 > maxScore)
                {
                    maxScore = t.Item1;
                }
                if (t.Item1 < minScore)
                {
                    minScore = t.Item1;
                }
            }
            // Produces numsteps + 1 evenly spaced cutoffs from the lowest score to the highest.
            // For example, min 0, max 1 and numsteps 4 give 0, 0.25, 0.5, 0.75 and 1. At the top
            // cutoff no score exceeds it, so every item takes the else branch.
            double[] cutoffs = new double[numsteps + 1];
            for (int i = 0; i <= numsteps; ++i)
            {
                cutoffs[i] = minScore + ((maxScore - minScore) / numsteps) * i;
            }
            foreach (double cutoff in cutoffs)
            {
                int truePos = 0;
                int falsePos = 0;
                int trueNeg = 0;
                int falseNeg = 0;
                foreach (Tuple<double, int> t in data)
                {
                    if (t.Item1 > cutoff)
                    {
                        if (t.Item2 == 0)
                        {
                            ++trueNeg;
                        }
                        else
                        {
                            ++truePos;
                        }
                    }
                    else
                    {
                        if (t.Item2 == 0)
                        {
                            ++falsePos;
                        }
                        else
                        {
                            ++falseNeg;
                        }
                    }
                }
                // Column 6 is label-0 items above the cutoff over all label-0 items. Column 7 is
                // nonzero-label items above it over all nonzero-label items. Either becomes NaN
                // (0/0 in double) when its group is empty.
                double[] curr = new double[] { cutoff, truePos, falsePos, trueNeg, falseNeg, 
                    trueNeg + falseNeg,
                    (double)trueNeg / ((double)trueNeg + falsePos),
                    (double)truePos / ((double)truePos + falseNeg)};
                toReturn.Add(curr);
            }
            return toReturn;
        }

        /// <summary>
        /// For each entry, uses the first two names only and writes "1" if they share any metaclan
        /// number, else "0". Every name must belong to at least one metaclan, or the lookup throws.
        /// </summary>
        public static List<string[]> CoMetaclanal(List<string[]> names, Dictionary<int, List<string>> metaclans)
        {
            List<string[]> toReturn = new List<string[]>();
            // Reverse map from member name to every metaclan number that lists it; Intersect later
            // ignores repeats.
            Dictionary<string, List<int>> assignments2Metaclan = new Dictionary<string, List<int>>();
            foreach (KeyValuePair<int, List<string>> kvp in metaclans)
            {
                foreach (string s in kvp.Value)
                {
                    if (!assignments2Metaclan.ContainsKey(s))
                    {
                        assignments2Metaclan.Add(s, new List<int>());
                    }
                    assignments2Metaclan[s].Add(kvp.Key);
                }
            }
            foreach (string[] s in names)
            {
                string[] row = new string[3];
                row[0] = s[0];
                row[1] = s[1];
                if ((assignments2Metaclan[s[0]].Intersect(assignments2Metaclan[s[1]])).Count() > 0)
                {
                    row[2] = "1";
                }
                else
                {
                    row[2] = "0";
                }
                
                toReturn.Add(row);
            }
            return toReturn;
        }

        /// <summary>
        /// Merges value lists that share a name into joined groups and returns only groups built by
        /// at least one merge. Example: {a:[x,y], b:[y,z], c:[w]} merges blocks 0 and 1, leaving
        /// [w] and [x,y,z]. The result is {"4":[x,y,z]}, since the key is index 1 plus the 3
        /// starting blocks. A list that overlaps nothing is left out.
        /// </summary>
        public static Dictionary<string, List<string>> Aggregate(Dictionary<string, List<string>> assignments)
        {
            List<List<string>> blocks = new List<List<string>>();
            Dictionary<string, int> blockNums = new Dictionary<string, int>();
            List<string> which = new List<string>();
            int blockNum = 0;
            foreach (KeyValuePair<string, List<string>> kvp in assignments)
            {
                if (!blockNums.ContainsKey(kvp.Key))
                {
                    blockNums.Add(kvp.Key, blockNum);
                    ++blockNum;
                    // Value lists are stored by reference but only read; merges build new lists
                    // through listUnion, and RemoveAt changes only blocks, so the caller's lists
                    // stay as they are.
                    blocks.Add(kvp.Value);
                }
            }
            int currCount = blocks.Count;
            int firstPart = currCount;
            for (int i = 0; i < currCount; ++i)
            {
                for (int j = i + 1; j < currCount; ++j)
                {
                    if (overlapping(blocks[i], blocks[j]))
                    {
                        List<string> union = listUnion(blocks[i], blocks[j]);
                        foreach (string s in union)
                        {
                            if (!which.Contains(s))
                            {
                                which.Add(s);
                            }
                        }
                        // j is removed before i because j > i, which keeps index i valid. The
                        // union goes to the end, and the count drops by one. Then --i plus the
                        // loop's ++i rescans index i, now the following block, against all later
                        // blocks including the union. Blocks before i overlap neither part, so
                        // once the loops end no two blocks overlap.
                        blocks.RemoveAt(j);
                        blocks.RemoveAt(i);
                        blocks.Add(union);
                        --currCount;
                        --i;
                        break;
                    }
                }
            }
            Dictionary<string, List<string>> toReturn = new Dictionary<string, List<string>>();
            for (int i = 0; i < blocks.Count; ++i)
            {
                // Only blocks holding a name collected in which during a merge are kept.
                bool doBlock = false;
                foreach (string s in blocks[i])
                {
                    if (which.Contains(s))
                    {
                        doBlock = true;
                        break;
                    }
                }
                if (doBlock)
                {
                    // Keys are offset by the starting block count, so they are unique among the
                    // returned groups.
                    string key = (i + firstPart).ToString();
                    toReturn.Add(key, new List<string>());
                    foreach (string s in blocks[i])
                    {
                        toReturn[key].Add(s);
                    }
                }
            }
            return toReturn;
        }

        private static bool overlapping(List<string> list1, List<string> list2)
        {
            // Returns on the first shared string; with List.Contains this takes up to n·m
            // comparisons.
            foreach (string s in list1)
            {
                if (list2.Contains(s))
                {
                    return true;
                }
            }
            return false;
        }

        private static List<string> listUnion(List<string> list1, List<string> list2)
        {
            // Keeps list1 in order, repeats included, then appends each item of list2 not yet
            // present.
            List<string> toReturn = new List<string>();
            foreach (string s in list1)
            {
                toReturn.Add(s);
            }
            foreach (string s in list2)
            {
                if (!toReturn.Contains(s))
                {
                    toReturn.Add(s);
                }
            }
            return toReturn;
        }
    }
}
