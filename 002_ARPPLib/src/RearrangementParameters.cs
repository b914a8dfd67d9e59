/*
 * Holds one candidate rearrangement: V, D and J segment names, four integer values (RV, RD1, RD2,
 * RJ) and two arrays of probability vectors (VDN, DJN) with their counts. Candidates are parsed
 * from a Table either into a dictionary keyed by the first column (Read) or into a ScoreKeeper of
 * scored candidates (FromTable through FromString), and are written back as tab-separated text in
 * the column order of WriteHeader. Equality and hashing use the names, the four integers and the
 * two counts, but not the vector contents. GetMDL and ComputePosteriorsOnRearragementParameters
 * weight each scored candidate by prior probability times exp(score − TopScore), then either fold
 * the weights into one negative log or normalize them into marginal tables.
 */
using MMLib3;
using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;

namespace ARPPLib
{
    public class RearrangementParameters : IEquatable<RearrangementParameters>
    {
        public string VGeneSegmentName;
        public string JGeneSegmentName;
        public string DGeneSegmentName;
        /// <summary>
        /// Read stores Int32.MinValue in any of these four when its table cell does not parse as an
        /// integer.
        /// </summary>
        public int RV, RD1, RD2, RJ;
        /// <summary>
        /// Built from character strings by Converter.ToPMFs and turned back into strings by
        /// Converter.ToChars for output and for use as dictionary keys.
        /// </summary>
        public double[][] VDN, DJN;
        public double[] VDNScores, DJNScores;
        /// <summary>
        /// FromString sets these to the lengths of VDN and DJN; Read leaves them at 0 even when it
        /// fills VDN.
        /// </summary>
        public int nVDN, nDJN;
        public int VStartInQuery;

        /// <summary>
        /// Names start as "NULL" and arrays as empty so that GetHashCode, Equals and Write can run
        /// on a fresh instance without hitting null.
        /// </summary>
        public RearrangementParameters()
        {
            this.VGeneSegmentName = "NULL";
            this.DGeneSegmentName = "NULL";
            this.JGeneSegmentName = "NULL";
            this.VDN = new double[0][];
            this.DJN = new double[0][];
            this.VDNScores = new double[0];
            this.DJNScores = new double[0];
        }

        public RearrangementParameters(RearrangementParameters rp)
        {
            this.VGeneSegmentName = rp.VGeneSegmentName;
            this.JGeneSegmentName = rp.JGeneSegmentName;
            this.DGeneSegmentName = rp.DGeneSegmentName;
            this.RV = rp.RV;
            this.RD1 = rp.RD1;
            this.RD2 = rp.RD2;
            this.RJ = rp.RJ;
            // VDN and DJN go through Utilities.DeepCopy, while the two score arrays below are
            // assigned directly, so the new object and rp refer to the same score array objects.
            this.VDN = Utilities.DeepCopy(rp.VDN);
            this.DJN = Utilities.DeepCopy(rp.DJN);
            this.nVDN = rp.nVDN;
            this.nDJN = rp.nDJN;
            this.VStartInQuery = rp.VStartInQuery;
            this.VDNScores = rp.VDNScores;
            this.DJNScores = rp.DJNScores;
        }

        public override int GetHashCode()
        {
            // XORs the same nine fields that Equals compares, so equal objects hash alike; equal
            // values cancel, e.g. RD1 = RD2 = 3 contributes 3 ^ 3 = 0.
            return VGeneSegmentName.GetHashCode() ^ JGeneSegmentName.GetHashCode() ^
                DGeneSegmentName.GetHashCode() ^ RV.GetHashCode() ^ RD1.GetHashCode() ^
                RD2.GetHashCode() ^ RJ.GetHashCode() ^ nVDN.GetHashCode() ^ nDJN.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Anything that is not a RearrangementParameters, including null, is unequal.
            return obj is RearrangementParameters rp && Equals(rp);
        }

        public bool Equals(RearrangementParameters rp)
        {
                // Compares names, the four integers and nVDN/nDJN only; VDN/DJN contents,
                // VStartInQuery and the score arrays are ignored. A null rp throws
                // NullReferenceException on the first field access.
                return this.VGeneSegmentName == rp.VGeneSegmentName &&
                this.JGeneSegmentName == rp.JGeneSegmentName &&
                this.DGeneSegmentName == rp.DGeneSegmentName &&
                this.RV == rp.RV &&
                this.RD1 == rp.RD1 &&
                this.RD2 == rp.RD2 &&
                this.RJ == rp.RJ &&
                this.nVDN == rp.nVDN &&
                this.nDJN == rp.nDJN;
        }

        /// <summary>
        /// Row 0 is skipped as a header; column 0 is the dictionary key, columns 1, 5 and 9 the V,
        /// D and J names, 12–15 the four integers and 16 the VDN string. DJN is not read. A
        /// repeated key in column 0 makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, RearrangementParameters> Read(string filename)
        {
            Dictionary<string, RearrangementParameters> dictionary = new Dictionary<string, RearrangementParameters>();
            Table table = new Table(filename);
            for (int i = 1; i < table.NRows; i++)
            {
                RearrangementParameters rp = new RearrangementParameters();
                rp.VGeneSegmentName = table.Data[i, 1];
                rp.JGeneSegmentName = table.Data[i, 9];
                rp.DGeneSegmentName = table.Data[i, 5];
                int r;
                if (Int32.TryParse(table.Data[i, 12], out r))
                {
                    rp.RV = r;
                }
                else rp.RV = Int32.MinValue;
                if (Int32.TryParse(table.Data[i, 13], out r))
                {
                    rp.RD1 = r;
                }
                else rp.RD1 = Int32.MinValue;
                if (Int32.TryParse(table.Data[i, 14], out r))
                {
                    rp.RD2 = r;
                }
                else rp.RD2 = Int32.MinValue;
                if (Int32.TryParse(table.Data[i, 15], out r))
                {
                    rp.RJ = r;
                }
                else rp.RJ = Int32.MinValue;
                string VDN = table.Data[i, 16];
                // Any exception from ToPMFs leaves VDN empty instead of stopping the whole read.
                try
                {
                    rp.VDN = Converter.ToPMFs(VDN.ToCharArray());
                }
                catch
                {
                    rp.VDN = new double[0][];
                }
                
                dictionary.Add(table.Data[i, 0], rp);
            }
            return dictionary;
        }

        public static string Write(RearrangementParameters rp)
        {
            // Writes D before J, the order FromString reads back, which differs from Read's column
            // layout.
            string VDNString = new string(Converter.ToChars(rp.VDN));
            string DJNString = new string(Converter.ToChars(rp.DJN));
            string output = rp.VGeneSegmentName + "\t" + rp.DGeneSegmentName + "\t" + rp.JGeneSegmentName + "\t" + 
                rp.RV + "\t" + rp.RD1 + "\t" + rp.RD2 + "\t" + rp.RJ + "\t" + VDNString + "\t" + DJNString;
            return output;
        }

        /// <summary>
        /// Expects the score at index 0 followed by the fields in Write's order; fewer than ten
        /// components throws ArgumentException, and a malformed number throws from double.Parse or
        /// int.Parse.
        /// </summary>
        public static ScoredObject<RearrangementParameters> FromString(string[] components)
        {
            if (components == null || components.Length < 10)
                throw new ArgumentException();

            RearrangementParameters rp = new RearrangementParameters();
            double score = double.Parse(components[0]);
            rp.VGeneSegmentName = components[1];
            rp.DGeneSegmentName = components[2];
            rp.JGeneSegmentName = components[3];
            rp.RV = int.Parse(components[4]);
            rp.RD1 = int.Parse(components[5]);
            rp.RD2 = int.Parse(components[6]);
            rp.RJ = int.Parse(components[7]);
            rp.VDN = Converter.ToPMFs(components[8].ToArray());
            rp.DJN = Converter.ToPMFs(components[9].ToArray());
            rp.nVDN = rp.VDN.Length;
            rp.nDJN = rp.DJN.Length;
            ScoredObject<RearrangementParameters> os = new ScoredObject<RearrangementParameters>();
            os.Score = score;
            os.Item = rp;
            return os;
        }

        public static ScoreKeeper<RearrangementParameters> FromTable(Table table)
        {
            ScoreKeeper<RearrangementParameters> psk = new ScoreKeeper<RearrangementParameters>();
            // Row 0 is treated as a header; any malformed later row aborts the whole load through
            // FromString.
            for (int i = 1; i < table.NRows; i++)
            {
                psk.Add(FromString(table.Row(i)));
            }
            return psk;
        }

        public override string ToString()
        {
            return Write(this);
        }
        
        public static string WriteHeader()
        {
            // The leading tab leaves an unnamed first column, matching the score that FromString
            // reads at index 0 before the fields Write emits.
            string output = "\tVGene\tDGene\tJGene\tRV\tRD1\tRD2\tRJ\tVDN\tDJN";
            return output;
        }

        /// <summary>
        /// Computes −log Σ exp(score)·prior with the largest score factored out to keep Math.Exp in
        /// range. Example: scores −10 and −12, TopScore −10, priors 0.5 each: total = 0.5 +
        /// 0.5·e^−2 ≈ 0.5677, log ≈ −0.566, result ≈ 10.566. If every prior is 0, total is 0,
        /// Math.Log gives −Infinity and the result is +Infinity.
        /// </summary>
        public static double GetMDL(ScoreKeeper<RearrangementParameters> logLikelihoods, PMFOnRearrangementParameters priorPMF)
        {
            double total = 0.0;
            for (int i = 0; i < logLikelihoods.Count; i++)
            {
                total += Math.Exp(logLikelihoods[i].Score - logLikelihoods.TopScore) * priorPMF.Probability(logLikelihoods[i].Item);
            }
            return -(Math.Log(total) + logLikelihoods.TopScore);
        }

        /// <summary>
        /// Builds five marginal tables from the weighted candidates: V→RV, J→RJ, D→RD1→RD2, VDN
        /// string and DJN string. Each candidate adds the same weight to exactly one cell of each
        /// table, so all five raw totals are equal, yet each table is normalized with its own sum.
        /// </summary>
        public static PMFOnRearrangementParameters ComputePosteriorsOnRearragementParameters(ScoreKeeper<RearrangementParameters> logLikelihoods, PMFOnRearrangementParameters priorPMF)
        {
            Dictionary<string, Dictionary<int, double>> VRVPMF = new Dictionary<string, Dictionary<int, double>>();
            Dictionary<string, Dictionary<int, double>> JRJPMF = new Dictionary<string, Dictionary<int, double>>();
            Dictionary<string, Dictionary<int, Dictionary<int, double>>> DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
            Dictionary<string, double> VDNPMF = new Dictionary<string, double>();
            Dictionary<string, double> DJNPMF = new Dictionary<string, double>();
            PMFOnRearrangementParameters posteriorPMF = new PMFOnRearrangementParameters();
            // Only the VDN and DJN tables are assigned here; the other three are filled through
            // Add on what the PMFOnRearrangementParameters instance already holds.
            posteriorPMF.VDNPMF = new Dictionary<string, double>();
            posteriorPMF.DJNPMF = new Dictionary<string, double>();

            for (int i = 0; i < logLikelihoods.Count; i++)
            {
                // Each nested key is created with 0.0 before accumulation so the += below never
                // meets a missing key.
                if (!VRVPMF.ContainsKey(logLikelihoods[i].Item.VGeneSegmentName))
                { VRVPMF.Add(logLikelihoods[i].Item.VGeneSegmentName, new Dictionary<int, double>()); }
                if (!VRVPMF[logLikelihoods[i].Item.VGeneSegmentName].ContainsKey(logLikelihoods[i].Item.RV))
                { VRVPMF[logLikelihoods[i].Item.VGeneSegmentName].Add(logLikelihoods[i].Item.RV, 0.0); }
                if (!JRJPMF.ContainsKey(logLikelihoods[i].Item.JGeneSegmentName))
                { JRJPMF.Add(logLikelihoods[i].Item.JGeneSegmentName, new Dictionary<int, double>()); }
                if (!JRJPMF[logLikelihoods[i].Item.JGeneSegmentName].ContainsKey(logLikelihoods[i].Item.RJ))
                { JRJPMF[logLikelihoods[i].Item.JGeneSegmentName].Add(logLikelihoods[i].Item.RJ, 0.0); }
                if (!DRDPMF.ContainsKey(logLikelihoods[i].Item.DGeneSegmentName))
                { DRDPMF.Add(logLikelihoods[i].Item.DGeneSegmentName, new Dictionary<int, Dictionary<int, double>>()); }
                if (!DRDPMF[logLikelihoods[i].Item.DGeneSegmentName].ContainsKey(logLikelihoods[i].Item.RD1))
                { DRDPMF[logLikelihoods[i].Item.DGeneSegmentName].Add(logLikelihoods[i].Item.RD1, new Dictionary<int, double>()); }
                if (!DRDPMF[logLikelihoods[i].Item.DGeneSegmentName][logLikelihoods[i].Item.RD1].ContainsKey(logLikelihoods[i].Item.RD2))
                { DRDPMF[logLikelihoods[i].Item.DGeneSegmentName][logLikelihoods[i].Item.RD1].Add(logLikelihoods[i].Item.RD2, 0.0); }
                // Vector arrays become string keys, so candidates whose VDN gives the same
                // characters share one entry.
                string VDNString = new string(Converter.ToChars(logLikelihoods[i].Item.VDN));
                if (!VDNPMF.ContainsKey(VDNString))
                { VDNPMF.Add(VDNString, 0.0); }
                string DJNString = new string(Converter.ToChars(logLikelihoods[i].Item.DJN));
                if (!DJNPMF.ContainsKey(DJNString))
                { DJNPMF.Add(DJNString, 0.0); }
                // Now update all variables
                double logLikelihood = priorPMF.Probability(logLikelihoods[i].Item);
                // Despite its name this is a linear weight, prior × exp(score − TopScore); e.g.
                // prior 0.2, score −11, TopScore −10 gives 0.2·e^−1 ≈ 0.0736.
                logLikelihood *= Math.Exp(logLikelihoods[i].Score - logLikelihoods.TopScore);
                VRVPMF[logLikelihoods[i].Item.VGeneSegmentName][logLikelihoods[i].Item.RV] += logLikelihood;
                JRJPMF[logLikelihoods[i].Item.JGeneSegmentName][logLikelihoods[i].Item.RJ] += logLikelihood;
                DRDPMF[logLikelihoods[i].Item.DGeneSegmentName][logLikelihoods[i].Item.RD1][logLikelihoods[i].Item.RD2] += logLikelihood;
                VDNPMF[VDNString] += logLikelihood;
                DJNPMF[DJNString] += logLikelihood;
            }

            // Normalize each variables
            double TotalNum;
            // When a table's total is 0 (no candidates, or all weights zero) its posterior table
            // is left empty rather than divided by zero.
            TotalNum = 0;
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp0 in VRVPMF)
            {
                foreach (KeyValuePair<int, double> kvp1 in kvp0.Value)
                {
                    TotalNum += kvp1.Value;
                }
            }
            // Normalized jointly over gene and value: V1 {3: 0.3} and V2 {5: 0.1} give total 0.4
            // and posteriors 0.75 and 0.25, summing to 1 across all V genes.
            if (TotalNum > 0)
            {
                foreach (KeyValuePair<string, Dictionary<int, double>> kvp0 in VRVPMF)
                {
                    posteriorPMF.VRVPMF.Add(kvp0.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, double> kvp1 in kvp0.Value)
                    {
                        posteriorPMF.VRVPMF[kvp0.Key].Add(kvp1.Key, kvp1.Value / TotalNum);
                    }
                }
            }
            TotalNum = 0;
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp0 in JRJPMF)
            {
                foreach (KeyValuePair<int, double> kvp1 in kvp0.Value)
                {
                    TotalNum += kvp1.Value;
                }
            }
            if (TotalNum > 0)
            {
                foreach (KeyValuePair<string, Dictionary<int, double>> kvp0 in JRJPMF)
                {
                    posteriorPMF.JRJPMF.Add(kvp0.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, double> kvp1 in kvp0.Value)
                    {
                        posteriorPMF.JRJPMF[kvp0.Key].Add(kvp1.Key, kvp1.Value / TotalNum);
                    }
                }
            }
            // The D table is normalized over all three levels at once, so its whole D, RD1, RD2
            // grid sums to 1.
            TotalNum = 0;
            foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp0 in DRDPMF)
            {
                foreach (KeyValuePair<int, Dictionary<int, double>> kvp1 in kvp0.Value)
                {
                    foreach (KeyValuePair<int, double> kvp2 in kvp1.Value)
                    {
                        TotalNum += kvp2.Value;
                    }
                }
            }
            if (TotalNum > 0)
            {
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp0 in DRDPMF)
                {
                    posteriorPMF.DRDPMF.Add(kvp0.Key, new Dictionary<int, Dictionary<int, double>>());
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp1 in kvp0.Value)
                    {
                        posteriorPMF.DRDPMF[kvp0.Key].Add(kvp1.Key, new Dictionary<int, double>());
                        foreach (KeyValuePair<int, double> kvp2 in kvp1.Value)
                        {
                            posteriorPMF.DRDPMF[kvp0.Key][kvp1.Key].Add(kvp2.Key, kvp2.Value / TotalNum);
                        }
                    }
                }
            }
            // The VDN and DJN string tables follow the same rule: each sums to 1, or stays empty
            // on a zero total.
            TotalNum = 0;
            foreach (KeyValuePair<string, double> kvp0 in VDNPMF)
            {
                TotalNum += kvp0.Value;
            }
            if (TotalNum > 0)
            {
                foreach (KeyValuePair<string, double> kvp0 in VDNPMF)
                {
                    posteriorPMF.VDNPMF.Add(kvp0.Key, kvp0.Value / TotalNum);
                }
            }
            TotalNum = 0;
            foreach (KeyValuePair<string, double> kvp0 in DJNPMF)
            {
                TotalNum += kvp0.Value;
            }
            if (TotalNum > 0)
            {
                foreach (KeyValuePair<string, double> kvp0 in DJNPMF)
                {
                    posteriorPMF.DJNPMF.Add(kvp0.Key, kvp0.Value / TotalNum);
                }
            }
            return posteriorPMF;
        }
    }
}
