/*
 * Turns alignment and rearrangement scores into normalized probabilities, per-gene marginals and
 * text output. Log scores are shifted by a reference score before exponentiation and then divided
 * by their sum. Candidate probabilities are summed per gene name, and V and J marginals are
 * multiplied pairwise. Separately, the query bases under three annotated feature columns are read
 * through an alignment's column index and translated. The same column indices drive the ToFasta
 * overloads, which pad rows with '-' so query and germline bases line up. No method keeps state
 * between calls; ShiftFeatures and DetermineFunction write into the objects passed to them.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using TBKMath;
using MMLib3;

namespace ARPPLib
{
    /// <summary>
    /// Stateless helpers; every method works only on its arguments, so calls may come in any order.
    /// </summary>
    public static class ARPPUtilities
    {
        /// <summary>
        /// Computes the posterior classification probabilities (assumes uniform priors) of each germline gene in 'pairs'.
        /// </summary>
        /// <param name="pairs">List of PolyNucPairs corrsponding to classified germline gene.  Assumes that pair.PolyNuc1
        /// is the germline gene and pair.PolyNuc0 is the query sequence.  Also assumes that pair.AlignmentScore is log(Forward Score).</param>
        /// <param name="maxScore">Maximum likelihood score used to correct values prior to exponentiation.  No correction (use zero) will lead to underflow.</param>
        /// <returns>Dictionary of germline genes with associated posterior probabilities.</returns>
        public static Dictionary<string, double> ProcessScores<T, U>(List<PolynucleotidePair<T, U>> pairs, double maxScore)
        {
            // tempNum keeps each numerator in the same order as pairs, so the second loop can
            // match them up by pairIndex.
            double denominator = 0;
            double[] tempNum = new double[pairs.Count];
            int pairIndex = 0;
            Dictionary<string, double> results = new Dictionary<string, double>();

            foreach (PolynucleotidePair<T, U> pair in pairs)
            {
                // Dictionary.Add throws if two pairs share a PolyNuc1.Name, so germline names in
                // pairs must be unique.
                results.Add(pair.PolyNuc1.Name, 0.0);  //Inialize returned scores.
                // Subtracting maxScore multiplies every term by the same factor exp(-maxScore),
                // which cancels in the ratio. For example, scores -1000 and -1001 with maxScore
                // -1000 give 1 and about 0.368, so the posteriors are about 0.731 and 0.269.
                // exp(-1000) on its own would be 0.
                tempNum[pairIndex] = Math.Exp(pair.AlignmentScore - maxScore);
                denominator += tempNum[pairIndex];
                pairIndex++;
            }

            // The sum is zero when pairs is empty or every shifted term underflows; returning here
            // avoids dividing by zero.
            if (denominator.Equals(0))  //No classification, all germline genes get score of zero.
                return results;

            pairIndex = 0;
            foreach (PolynucleotidePair<T, U> pair in pairs)
            {
                // Each value is that pair's share of the total, so the returned values sum to 1 up
                // to rounding.
                results[pair.PolyNuc1.Name] = tempNum[pairIndex] / denominator;
                pairIndex++;
            }

            return results;
        }

        /// <summary>
        /// Outputs deconvolution results to tab-delimited text files.
        /// </summary>
        /// <param name="likelihoods">Array of dictionaries indexed by RearrangementParameter keys corresponding to the summed likelihood (log Forward probability) of each candidate rearrangment. </param>
        /// <param name="filename">String with output filename.</param>
        public static void WriteLikelihoods(Dictionary<RearrangementParameters, double>[] likelihoods,
            string filename)
        {
            // File.CreateText replaces any existing file; the using block flushes and closes the
            // writer even if a write throws.
            using (StreamWriter sw = File.CreateText(filename))
            {
                // The header's column order must match the concatenation order in the row below.
                sw.WriteLine("IGHV\tIGHD\tIGHJ\tRV\tRD1\tRD2\tRJ\tVStartInQuery\tloglikelihood");
                // Rows from all dictionaries go into one file, one after another, so a key present
                // in two dictionaries gives two rows; the order within a dictionary is its
                // enumeration order.
                foreach (Dictionary<RearrangementParameters, double> dictionary in likelihoods)
                {
                    foreach (KeyValuePair<RearrangementParameters, double> kvp in dictionary)
                    {
                        sw.WriteLine(kvp.Key.VGeneSegmentName + "\t" + kvp.Key.DGeneSegmentName + "\t" + kvp.Key.JGeneSegmentName + "\t"
                            + kvp.Key.RV + "\t" + kvp.Key.RD1 + "\t" + kvp.Key.RD2 + "\t" + kvp.Key.RJ + "\t" + kvp.Key.VStartInQuery + "\t" + kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Adds shift to every stored feature position in place, for example moving each one by the
        /// same number of alignment columns; a null Features map leaves the pair unchanged.
        /// </summary>
        public static void ShiftFeatures<T, U>(PolynucleotidePair<T, U> pair, int shift)
        {
            if (pair.Features == null)
                return;

            // Copying the keys first lets the loop write values without enumerating the dictionary
            // it is changing.
            foreach (GeneFeatures key in pair.Features.Keys.ToArray())
                pair.Features[key] += shift;
        }

        /// <summary>
        /// For each of the Cys1Start and Cys2Start features on the V pair and the JInvStart feature
        /// on the J pair, treats the feature value as an alignment column. It reads the query bases
        /// in that column and the next two, translates the codon and stores the amino acid on
        /// summary, or "X" when it can't. VPair and its Features are dereferenced unchecked; only
        /// JPair is tested for null.
        /// </summary>
        public static void DetermineFunction(RearrangementMap<byte, byte> rMap, ARPPSummary summary)
        {
            // Get V Info
            if (rMap.VPair.Features.ContainsKey(GeneFeatures.Cys1Start))
            {
                int cys1Position = rMap.VPair.Features[GeneFeatures.Cys1Start];

                // All three columns must exist and each must map to a query base (Index[col][0] >
                // -1). Otherwise the result is "X": a feature at column 5 with an index of length
                // 7 fails because 5 + 2 < 7 is false.
                if (cys1Position > -1
                    && cys1Position + 2 < rMap.VPair.Index.Length
                    && rMap.VPair.Index[cys1Position][0] > -1
                    && rMap.VPair.Index[cys1Position + 1][0] > -1
                    && rMap.VPair.Index[cys1Position + 2][0] > -1)
                {
                    // Bases come from the query sequence (PolyNuc0) at the positions the index
                    // maps, so the amino acid reflects the query, not the germline gene.
                    string codon = String.Concat(NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys1Position][0]]]
                        , NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys1Position + 1][0]]]
                        , NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys1Position + 2][0]]]);

                    summary.AAatCys1 = Translator.Translate(codon).ToString();
                }
                else
                {
                    summary.AAatCys1 = "X";
                }
            }
            else
            {
                summary.AAatCys1 = "X";
            }

            // Get V Info
            if (rMap.VPair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {
                // Same three-column check and translation as for the first cysteine, stored in
                // AAatCys2.
                int cys2Position = rMap.VPair.Features[GeneFeatures.Cys2Start];

                if (cys2Position > -1
                    && cys2Position + 2 < rMap.VPair.Index.Length
                    && rMap.VPair.Index[cys2Position][0] > -1
                    && rMap.VPair.Index[cys2Position + 1][0] > -1
                    && rMap.VPair.Index[cys2Position + 2][0] > -1)
                {
                    string codon = String.Concat(NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys2Position][0]]]
                        , NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys2Position + 1][0]]]
                        , NucleotideChars.Symbols[rMap.VPair.PolyNuc0.Seq[rMap.VPair.Index[cys2Position + 2][0]]]);

                    summary.AAatCys2 = Translator.Translate(codon).ToString();
                }
                else
                {
                    summary.AAatCys2 = "X";
                }
            }
            else
            {
                summary.AAatCys2 = "X";
            }

            // Get J Info
            if (rMap.JPair != null && rMap.JPair.Features.ContainsKey(GeneFeatures.JInvStart))
            {
                // The J codon uses the J pair's own index and query sequence, with the same bounds
                // and gap checks.
                int trpPosition = rMap.JPair.Features[GeneFeatures.JInvStart];

                if (trpPosition > -1
                    && trpPosition + 2 < rMap.JPair.Index.Length
                    && rMap.JPair.Index[trpPosition][0] > -1
                    && rMap.JPair.Index[trpPosition + 1][0] > -1
                    && rMap.JPair.Index[trpPosition + 2][0] > -1)
                {
                    string codon = String.Concat(NucleotideChars.Symbols[rMap.JPair.PolyNuc0.Seq[rMap.JPair.Index[trpPosition][0]]]
                        , NucleotideChars.Symbols[rMap.JPair.PolyNuc0.Seq[rMap.JPair.Index[trpPosition + 1][0]]]
                        , NucleotideChars.Symbols[rMap.JPair.PolyNuc0.Seq[rMap.JPair.Index[trpPosition + 2][0]]]);

                    summary.AAatTrp = Translator.Translate(codon).ToString();
                }
                else
                {
                    summary.AAatTrp = "X";
                }
            }
            else
            {
                summary.AAatTrp = "X";
            }
        }

        /// <summary>
        /// Adds each candidate's Score to the running totals for its V, D and J names; scores are
        /// summed directly, with no exponentiation. For example, (V1,D1,J1)=0.5, (V1,D2,J1)=0.3 and
        /// (V2,D1,J1)=0.2 give V1=0.8, V2=0.2, D1=0.7, D2=0.3 and J1=1.0.
        /// </summary>
        public static ParsedARMarginals ComputeMarginals(ScoreKeeper<RearrangementParameters> probs)
        {
            ParsedARMarginals results = new ParsedARMarginals();
            results.VMarginals = new Dictionary<string, double>();
            results.DMarginals = new Dictionary<string, double>();
            results.JMarginals = new Dictionary<string, double>();

            for (int i = 0; i < probs.Count; i++)
            {
                // Seeding a missing name with zero lets the += below work for the first
                // occurrence.
                if (!results.VMarginals.ContainsKey(probs[i].Item.VGeneSegmentName))
                    results.VMarginals.Add(probs[i].Item.VGeneSegmentName, 0);
                if (!results.DMarginals.ContainsKey(probs[i].Item.DGeneSegmentName))
                    results.DMarginals.Add(probs[i].Item.DGeneSegmentName, 0);
                if (!results.JMarginals.ContainsKey(probs[i].Item.JGeneSegmentName))
                    results.JMarginals.Add(probs[i].Item.JGeneSegmentName, 0);

                results.VMarginals[probs[i].Item.VGeneSegmentName] += probs[i].Score;
                results.DMarginals[probs[i].Item.DGeneSegmentName] += probs[i].Score;
                results.JMarginals[probs[i].Item.JGeneSegmentName] += probs[i].Score;
            }

            return results;
        }

        /// <summary>
        /// Groups germline names by the text before the first '*' (a name without '*' stays whole),
        /// sums exp(score - TopScore) per group, then divides each dictionary by its total so its
        /// values sum to 1. Example: V scores -10 for A*01, -11 for A*02 and -12 for B*01 with
        /// TopScore -10 give A=1.368 and B=0.135, which normalize to about 0.910 and 0.090.
        /// </summary>
        public static Tuple<Dictionary<string, double>, Dictionary<string, double>> ComputeVJMarginals<T, U>(ParsedARFactors<T, U> parf)
        {
            Dictionary<string, double> vMarginals = new Dictionary<string, double>();
            Dictionary<string, double> jMarginals = new Dictionary<string, double>();
            // The tuple holds the two dictionary references created above, so filling them later
            // fills the returned result.
            Tuple<Dictionary<string, double>, Dictionary<string, double>> result = new Tuple<Dictionary<string, double>, Dictionary<string, double>>(vMarginals, jMarginals);
            string temp;
            double normalize;

            for (int i = 0; i < parf.VScores.Count; i++)
            {
                temp = parf.VScores[i].Item.GermlineGene.Pn.Name.Split('*')[0];
                if (!vMarginals.ContainsKey(temp))
                    vMarginals.Add(temp, 0);
                // Subtracting the same TopScore from every V score cancels in the normalization
                // below and keeps the exponentials in range.
                vMarginals[temp] += Math.Exp(parf.VScores[i].Score - parf.VScores.TopScore);
            }

            for (int i = 0; i < parf.JScores.Count; i++)
            {
                temp = parf.JScores[i].Item.GermlineGene.Pn.Name.Split('*')[0];
                if(!jMarginals.ContainsKey(temp))
                    jMarginals.Add(temp, 0);
                jMarginals[temp] += Math.Exp(parf.JScores[i].Score - parf.JScores.TopScore);
            }

            // An empty score list leaves the dictionary empty, so the division loop has nothing to
            // do.
            normalize = 0;
            foreach (KeyValuePair<string, double> kvp in vMarginals)
                normalize += kvp.Value;
            // Keys are copied first so values can be overwritten while looping.
            foreach (string key in vMarginals.Keys.ToArray())
                vMarginals[key] /= normalize;

            normalize = 0;
            foreach (KeyValuePair<string, double> kvp in jMarginals)
                normalize += kvp.Value;
            foreach (string key in jMarginals.Keys.ToArray())
                jMarginals[key] /= normalize;

            return result;
        }

        /// <summary>
        /// Multiplies every V marginal by every J marginal, keyed by the two names joined with no
        /// separator, which treats V and J as independent. If two joins produce the same text, the
        /// first product is kept. V {A:0.9, B:0.1} and J {J1:0.6, J2:0.4} give AJ1=0.54, AJ2=0.36,
        /// BJ1=0.06 and BJ2=0.04; when both inputs sum to 1, so do the products.
        /// </summary>
        public static Dictionary<string, double> ComputeMetaclanMarginals(Tuple<Dictionary<string, double>, Dictionary<string, double>> vjMarginals)
        {
            Dictionary<string, double> metaclanMarginals = new Dictionary<string, double>();

            string metaclan = String.Empty;
            foreach (KeyValuePair<string, double> v in vjMarginals.Item1)
                foreach (KeyValuePair<string, double> j in vjMarginals.Item2)
                {
                    metaclan = v.Key + j.Key;
                    if (!metaclanMarginals.ContainsKey(metaclan))
                        metaclanMarginals.Add(metaclan, v.Value * j.Value);
                }

            return metaclanMarginals;
        }

        /// <summary>
        /// Builds four FASTA records (query, V germline, D germline, J germline) whose rows are
        /// padded with '-' so that bases in the same alignment column share a text column. Where a
        /// D or J column has no query base, a gap is inserted into the rows above to keep them
        /// aligned.
        /// </summary>
        public static string ToFasta(RearrangementMap<byte, byte> rm)
        {
            // A null V pair and an empty V index both return the same marker text instead of
            // FASTA.
            if (rm.VPair == null)
                return "no alignment";
            if (rm.VPair.Index.Length < 1)
                return "no alignment";

            StringBuilder sb = new StringBuilder();
            StringBuilder sbV = new StringBuilder();
            StringBuilder sbD = new StringBuilder();
            StringBuilder sbJ = new StringBuilder();

            // Headers end in "\r\n". sbStart and sbVStart record where each sequence begins, so
            // alignment column c is character c + start in that builder.
            sb.Append(">" + rm.VPair.PolyNuc0.Name + "\r\n");
            sbV.Append(">" + rm.VPair.PolyNuc1.Name + "\r\n");

            int sbStart = sb.Length;
            int sbVStart = sbV.Length;
            int d = 0;
            int j = 0;

            // A D alignment with a single column is treated the same as a missing one.
            if (rm.DPair != null && rm.DPair.Index.Length > 1)
            {
                sbD.Append(">" + rm.DPair.PolyNuc1.Name + "\r\n");
                // Takes D's first query position minus the D bases before its first aligned
                // column. It then adds the V alignment's column count minus its query span, which
                // is the number of V columns without a new query base when the first and last
                // columns hold query positions.
                d = rm.DPair.Index[0][0] - rm.DPair.Index[0][1] + (rm.VPair.Index[0][0] - rm.VPair.Index.Last()[0] + rm.VPair.Index.Length - 1);
            }
            else
            {
                sbD.Append(">No D");
            }

            int sbDStart = sbD.Length;

            if (rm.JPair != null && rm.JPair.Index.Length > 1)
            {
                sbJ.Append(">" + rm.JPair.PolyNuc1.Name + "\r\n");
                j = rm.JPair.Index[0][0] - rm.JPair.Index[0][1] + (rm.VPair.Index[0][0] - rm.VPair.Index.Last()[0] + rm.VPair.Index.Length - 1);
            }
            else
            {
                sbJ.Append(">No J");
            }

            int cys2EndColumn = -1;

            if (rm.VPair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {
                // The +2 here and the -1 on the next use place vStart one past the query position
                // in column Cys2Start+1.
                cys2EndColumn = rm.VPair.Features[GeneFeatures.Cys2Start] + 2;
            }

            // Without Cys2Start there is no cut after the cysteine, and vStart stays 0.
            int vStart = cys2EndColumn > 0 ? rm.VPair.Index[cys2EndColumn - 1][0] + 1 : 0;
            // The unaligned prefixes before column 0 are right-aligned to end at vEnd. For
            // Index[0] = (3, 10), vEnd is 10, so the query row gets 7 dashes then 3 bases and the
            // V row gets 0 dashes then 10 bases.
            int vEnd = rm.VPair.Index[0].Max();
            int vOffset = vEnd - rm.VPair.Index[0][0];
            int vOffsetAligned = vEnd - rm.VPair.Index[0][1];

            // Adding vStart to the D and J starts means their query positions are counted from
            // vStart; vOffset accounts for the dashes that lead the query row.
            d = d + vOffset + vStart;
            j = j + vOffset + vStart;

            //Append V
            for (int i = 0; i < vOffset; i++)
            {
                sb.Append("-");
            }
            // i - vOffset runs from 0 to Index[0][0] - 1, writing the query bases before the first
            // aligned column.
            for (int i = vOffset; i < vEnd; i++)
            {
                sb.Append(Converter.ToChar(rm.VPair.PolyNuc0.Seq[i - vOffset]));
            }

            // One character per alignment column: the query base, or '-' where the column has no
            // query base.
            for (int i = 0; i < rm.VPair.Index.Length; i++)
            {
                if (rm.VPair.Index[i][0] > -1)
                    sb.Append(Converter.ToChar(rm.VPair.PolyNuc0.Seq[rm.VPair.Index[i][0]]));
                else
                    sb.Append("-");
            }
            // Query bases after the last aligned query position are written unaligned to the end
            // of the sequence.
            for (int i = rm.VPair.Index[rm.VPair.Index.Length - 1][0] + 1; i < rm.VPair.PolyNuc0.Seq.Length; i++)
            {
                sb.Append(Converter.ToChar(rm.VPair.PolyNuc0.Seq[i]));
            }
            sb.Append("\r\n");

            // V gene
            for (int i = 0; i < vOffsetAligned; i++)
            {
                sbV.Append("-");
            }
            // Germline prefix before the first aligned germline position, written after
            // vOffsetAligned dashes.
            for (int i = vOffsetAligned; i < vEnd; i++)
            {
                sbV.Append(Converter.ToChar(rm.VPair.PolyNuc1.Seq[i - vOffsetAligned]));
            }
            for (int i = 0; i < rm.VPair.Index.Length; i++)
            {
                if (rm.VPair.Index[i][1] > -1)
                    sbV.Append(Converter.ToChar(rm.VPair.PolyNuc1.Seq[rm.VPair.Index[i][1]]));
                else
                    sbV.Append("-");
            }
            // Germline tail after the last aligned germline position.
            for (int i = rm.VPair.Index[rm.VPair.Index.Length - 1][1] + 1; i < rm.VPair.PolyNuc1.Seq.Length; i++)
            {
                sbV.Append(Converter.ToChar(rm.VPair.PolyNuc1.Seq[i]));
            }
            sbV.Append("\r\n");

            // D gene
            int ctr;
            // ctr tracks the text column of the D row being written, so it can be compared with
            // the same column in the query row.
            ctr = 0;
            if (rm.DPair != null && rm.DPair.Index.Length > 1)
            {
                for (int i = 0; i < d; i++)
                {
                    sbD.Append("-");
                }
                ctr += d;
                // D germline bases before its first aligned position are written unaligned.
                for (int i = 0; i < rm.DPair.Index[0][1]; i++)
                {
                    sbD.Append(Converter.ToChar(rm.DPair.PolyNuc1.Seq[i]));
                }
                ctr += rm.DPair.Index[0][1];
                for (int i = 0; i < rm.DPair.Index.Length; i++)
                {
                    if (rm.DPair.Index[i][1] > -1)
                        sbD.Append(Converter.ToChar(rm.DPair.PolyNuc1.Seq[rm.DPair.Index[i][1]]));
                    else
                        sbD.Append("-");

                    // A D column with no query base gets a '-' inserted into the query row, and
                    // into the V row where that row reaches this far, so the extra D base has a
                    // gap opposite it. An existing '-' in the query row is reused instead of
                    // adding another.
                    if (rm.DPair.Index[i][0] < 0 && sb[ctr + sbStart] != '-')
                    {
                        sb.Insert(ctr + sbStart, '-');
                        if (ctr + sbVStart < sbV.Length)
                            sbV.Insert(ctr + sbVStart, '-');
                    }
                    ctr++;
                }
                // D tail after its last aligned germline position.
                for (int i = rm.DPair.Index.Last()[1] + 1; i < rm.DPair.PolyNuc1.Seq.Length; i++)
                {
                    sbD.Append(Converter.ToChar(rm.DPair.PolyNuc1.Seq[i]));
                }
            }
            sbD.Append("\r\n");

            // J gene
            ctr = 0;
            // Same layout as the D row. A query gap here is also inserted into the D row, and the
            // J row stops at its last alignment column with no tail.
            if (rm.JPair != null && rm.JPair.Index.Length > 1)
            {
                for (int i = 0; i < j; i++)
                {
                    sbJ.Append("-");
                }
                ctr += j;
                for (int i = 0; i < rm.JPair.Index[0][1]; i++)
                {
                    sbJ.Append(Converter.ToChar(rm.JPair.PolyNuc1.Seq[i]));
                }
                ctr += rm.JPair.Index[0][1];
                for (int i = 0; i < rm.JPair.Index.Length; i++)
                {
                    if (rm.JPair.Index[i][1] > -1)
                        sbJ.Append(Converter.ToChar(rm.JPair.PolyNuc1.Seq[rm.JPair.Index[i][1]]));
                    else
                        sbJ.Append("-");

                    if (rm.JPair.Index[i][0] < 0 && sb[ctr + sbStart] != '-')
                    {
                        sb.Insert(ctr + sbStart, "-");
                        if (ctr + sbVStart < sbV.Length)
                            sbV.Insert(ctr + sbVStart, "-");
                        if (ctr + sbDStart < sbD.Length)
                            sbD.Insert(ctr + sbDStart, "-");
                    }
                    ctr++;
                }
            }
            sbJ.Append("\r\n");

            // Records are returned in the order query, V, D, J.
            return sb.ToString() + sbV.ToString() + sbD.ToString() + sbJ.ToString();
        }

        /// <summary>
        /// Writes the same four records with string concatenation. Germline bases outside the
        /// aligned columns are lowercased, while aligned columns and the query row keep
        /// Converter.ToChar's output. Unlike the byte overload, this one inserts no gaps into
        /// earlier rows where D or J columns lack a query base.
        /// </summary>
        public static string ToFasta(RearrangementMap<double[], byte> rm)
        {
            if (rm.VPair == null)
                return "no alignment";
            if (rm.VPair.Index.Length < 1)
                return "no alignment";

            string s = ">" + rm.VPair.PolyNuc0.Name + "\r\n";

            // Same prefix alignment as the byte overload: both rows' unaligned prefixes end at
            // column vEnd.
            int vEnd = rm.VPair.Index[0].Max();
            int vOffset = vEnd - rm.VPair.Index[0][0];
            for (int i = 0; i < vOffset; i++)
                s += "-";
            for (int i = vOffset; i < vEnd; i++)
            {
                s += Converter.ToChar(rm.VPair.PolyNuc0.Seq[i - vOffset]);
            }
            for (int i = 0; i < rm.VPair.Index.Length; i++)
            {
                if (rm.VPair.Index[i][0] > -1)
                    s += Converter.ToChar(rm.VPair.PolyNuc0.Seq[rm.VPair.Index[i][0]]);
                else
                    s += "-";
            }
            for (int i = rm.VPair.Index[rm.VPair.Index.Length - 1][0] + 1; i < rm.VPair.PolyNuc0.Seq.Length; i++)
            {
                s += Converter.ToChar(rm.VPair.PolyNuc0.Seq[i]);
            }
            s += "\r\n";

            s = s + ">" + rm.VPair.PolyNuc1.Name + "\r\n";

            // V gene
            int vOffsetAligned = vEnd - rm.VPair.Index[0][1];
            for (int i = 0; i < vOffsetAligned; i++)
                s += "-";
            for (int i = vOffsetAligned; i < vEnd; i++)
            {
                s += Converter.ToChar(rm.VPair.PolyNuc1.Seq[i - vOffsetAligned]).ToString().ToLower();
            }
            for (int i = 0; i < rm.VPair.Index.Length; i++)
            {
                if (rm.VPair.Index[i][1] > -1)
                    s += Converter.ToChar(rm.VPair.PolyNuc1.Seq[rm.VPair.Index[i][1]]);
                else
                    s += "-";
            }
            for (int i = rm.VPair.Index[rm.VPair.Index.Length - 1][1] + 1; i < rm.VPair.PolyNuc1.Seq.Length; i++)
            {
                s += Converter.ToChar(rm.VPair.PolyNuc1.Seq[i]).ToString().ToLower();
            }

            s += "\r\n";

            int cys2EndColumn = -1;

            if (rm.VPair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {
                cys2EndColumn = rm.VPair.Features[GeneFeatures.Cys2Start] + 2;
            }

            // vStart uses the same Cys2Start position as the byte overload, so the D and J padding
            // below matches that layout.
            int vStart = cys2EndColumn > 0 ? rm.VPair.Index[cys2EndColumn - 1][0] + 1 : 0;
            // D gene
            if (rm.DPair != null && rm.DPair.Index.Length > 1)
            {
                s = s + ">" + rm.DPair.PolyNuc1.Name + "\r\n";
                // The bound is the byte overload's d plus vOffset and vStart, so this padding
                // lines D up the same way.
                for (int i = 0; i < vOffset + vStart + rm.DPair.Index[0][0] - rm.DPair.Index[0][1] + (rm.VPair.Index[0][0] - rm.VPair.Index.Last()[0] + rm.VPair.Index.Length - 1); i++)
                {
                    s += "-";
                }
                for (int i = 0; i < rm.DPair.Index[0][1]; i++)
                {
                    s += Converter.ToChar(rm.DPair.PolyNuc1.Seq[i]).ToString().ToLower();
                }
                for (int i = 0; i < rm.DPair.Index.Length; i++)
                {
                    if (rm.DPair.Index[i][1] > -1)
                        s += Converter.ToChar(rm.DPair.PolyNuc1.Seq[rm.DPair.Index[i][1]]);
                    else
                        s += "-";
                }
                for (int i = rm.DPair.Index.Last()[1] + 1; i < rm.DPair.PolyNuc1.Seq.Length; i++)
                {
                    s += Converter.ToChar(rm.DPair.PolyNuc1.Seq[i]).ToString().ToLower();
                }
                s += "\r\n";
            }
            else
            {
                s += ">No D\r\n";
            }

            // J gene
            if (rm.JPair != null && rm.JPair.Index.Length > 1)
            {
                s = s + ">" + rm.JPair.PolyNuc1.Name + "\r\n";
                // Same padding formula as D, using the J pair's first column; no J tail is written
                // after its last aligned column.
                for (int i = 0; i < vOffset + vStart + rm.JPair.Index[0][0] - rm.JPair.Index[0][1] + (rm.VPair.Index[0][0] - rm.VPair.Index.Last()[0] + rm.VPair.Index.Length - 1); i++)
                {
                    s += "-";
                }
                for (int i = 0; i < rm.JPair.Index[0][1]; i++)
                {
                    s += Converter.ToChar(rm.JPair.PolyNuc1.Seq[i]).ToString().ToLower();
                }
                for (int i = 0; i < rm.JPair.Index.Length; i++)
                {
                    if (rm.JPair.Index[i][1] > -1)
                        s += Converter.ToChar(rm.JPair.PolyNuc1.Seq[rm.JPair.Index[i][1]]);
                    else
                        s += "-";
                }
                s += "\r\n";
            }
            else
            {
                s += ">No J\r\n";
            }

            return s;
        }

        /// <summary>
        /// Index holds one entry per shared column, with [0] the query, [1] V, [2] D and [3] J
        /// positions and -1 meaning a gap, so all rows have the same length and need no padding.
        /// Without a V gene, output stops after the query record; a missing D or J gives a header
        /// line with no sequence.
        /// </summary>
        public static string ToFasta(ParsedARAlignment<byte, byte> para)
        {
            if (para == null)
                return ">No Alignment\r\n";
            if (para.Query == null)
                return ">No Query\r\n";

            StringBuilder s = new StringBuilder(">" + para.Query.Name + "\r\n");
            for (int i = 0; i < para.Index.Count; i++)
            {
                if (para.Index[i][0] > -1)
                {
                    s.Append(Converter.ToChar(para.Query.Seq[para.Index[i][0]]));
                }
                else
                {
                    s.Append("-");
                }
            }
            s.Append("\r\n");

            if (para.VGene == null)
            {
                s.Append(">No V Gene\r\n");
                return s.ToString();
            }

            s.Append(">" + para.VGene.Name + "\r\n");
            for (int i = 0; i < para.Index.Count; i++)
            {
                if (para.Index[i][1] > -1)
                {
                    s.Append(Converter.ToChar(para.VGene.Seq[para.Index[i][1]]));
                }
                else
                {
                    s.Append("-");
                }
            }
            s.Append("\r\n");

            // D gene
            if (para.DGene != null)
            {
                s.Append(">" + para.DGene.Name + "\r\n");
                for (int i = 0; i < para.Index.Count; i++)
                {
                    if (para.Index[i][2] > -1)
                    {
                        s.Append(Converter.ToChar(para.DGene.Seq[para.Index[i][2]]));
                    }
                    else
                    {
                        s.Append("-");
                    }
                }
            }
            else
            {
                s.Append(">No D gene");
            }
            s.Append("\r\n");

            // J gene
            if (para.JGene != null)
            {
                s.Append(">" + para.JGene.Name + "\r\n");
                for (int i = 0; i < para.Index.Count; i++)
                {
                    if (para.Index[i][3] > -1)
                    {
                        s.Append(Converter.ToChar(para.JGene.Seq[para.Index[i][3]]));
                    }
                    else
                    {
                        s.Append("-");
                    }
                }
            }
            else
            {
                s.Append(">No J Gene");
            }
            s.Append("\r\n");

            return s.ToString();
        }

        /// <summary>
        /// For each segment type, takes the first entry after the dictionary is passed to
        /// DictionarySorter.SortDictionary as the reference. It returns that entry's value, then
        /// sums over entries whose ParseName parts match the reference. Parts (g1,a1)=0.5,
        /// (g1,a2)=0.3 and (g2,a1)=0.2 with reference (g1,a1) give V [0.5, 0.5, 0.8]. An empty
        /// dictionary gives a three-element zero array.
        /// </summary>
        public static Dictionary<SegmentType, double[]> SummarizeMarginals(ParsedARMarginals parm)
        {
            Dictionary<SegmentType, double[]> result = new Dictionary<SegmentType, double[]>();

            if (parm.VMarginals.Count > 0)
            {
                DictionarySorter<string>.SortDictionary(parm.VMarginals);
                KeyValuePair<string, double> best = parm.VMarginals.First();
                string[] names = GeneSegmentLibraryBuilder.ParseName(best.Key);
                string segV = names[0];
                string alV = names[1];
                double[] valV = new double[3];
                valV[0] = parm.VMarginals.First().Value;
                foreach (KeyValuePair<string, double> kvp in parm.VMarginals)
                {
                    names = GeneSegmentLibraryBuilder.ParseName(kvp.Key);
                    // valV[2] sums every entry sharing names[0]; valV[1] also requires names[1] to
                    // match.
                    if (names[0] == segV)
                    {
                        valV[2] += kvp.Value;
                        if (names[1] == alV)
                            valV[1] += kvp.Value;
                    }
                }

                result.Add(SegmentType.V, valV);
            }
            else
                result.Add(SegmentType.V, new double[3]);

            if (parm.DMarginals.Count > 0)
            {
                DictionarySorter<string>.SortDictionary(parm.DMarginals);
                KeyValuePair<string, double> best = parm.DMarginals.First();
                string[] names = GeneSegmentLibraryBuilder.ParseName(best.Key);
                string segD = names[0];
                string alD = names[1];
                double[] valD = new double[3];
                valD[0] = parm.DMarginals.First().Value;
                foreach (KeyValuePair<string, double> kvp in parm.DMarginals)
                {
                    names = GeneSegmentLibraryBuilder.ParseName(kvp.Key);
                    if (names[0] == segD)
                    {
                        valD[2] += kvp.Value;
                        if (names[1] == alD)
                            valD[1] += kvp.Value;
                    }
                }

                result.Add(SegmentType.D, valD);
            }
            else
                result.Add(SegmentType.D, new double[3]);

            if (parm.JMarginals.Count > 0)
            {
                DictionarySorter<string>.SortDictionary(parm.JMarginals);
                KeyValuePair<string, double> best = parm.JMarginals.First();
                string[] names = GeneSegmentLibraryBuilder.ParseName(best.Key);
                string segJ = names[0];
                string alJ = names[1];
                // The J array holds only two values, the reference value and the names[0] sum,
                // while the empty-J branch below adds three zeros.
                double[] valJ = new double[2];
                valJ[0] = parm.JMarginals.First().Value;
                foreach (KeyValuePair<string, double> kvp in parm.JMarginals)
                {
                    names = GeneSegmentLibraryBuilder.ParseName(kvp.Key);
                    if (names[0] == segJ)
                    {
                        valJ[1] += kvp.Value;
                    }
                }

                result.Add(SegmentType.J, valJ);
            }
            else
                result.Add(SegmentType.J, new double[3]);          

            return result;
        }

        /// <summary>
        /// Writes one tab-separated line per mutation (name, type, position, detail, then a
        /// trailing tab), ending each with Environment.NewLine; a null list gives an empty string.
        /// </summary>
        public static string ToString(string name, MutationList ml)
        {
            if (ml == null)
                return String.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (Mutation mut in ml.Mutations)
            {
                sb.AppendLine(name + "\t" + mut.Type + "\t" + mut.Position + "\t" + mut.Detail + "\t");
            }

            return sb.ToString();
        }
    }
}
