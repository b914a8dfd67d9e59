/*
 * Holds probability tables for gene-segment rearrangements and the operations that build, combine,
 * reshape and serialize them. The joint tables are keyed by segment name and then by integer
 * parameters: RV for V, RJ for J, and the pair RD1, RD2 for D. Probability multiplies one entry
 * from each of these tables for a RearrangementParameters. Read fills the joint tables from
 * tab-separated rows. Write, WriteNs and WriteFactors turn the tables back into tab-separated
 * text. WeightedMean blends two models entry by entry, Factorize splits each joint table into a
 * segment marginal times a conditional, and the two Marginalize methods sum entries under coarser
 * keys; a null D table stands for a model without D segments, and Read sets it to null when it
 * sees no D rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using TBKMath;

namespace ARPPLib
{
    /// <summary>
    /// Lookup tables filled with probabilities/probability densities 
    /// for how gmhmms treat rearrangements
    /// </summary>
    public class PMFOnRearrangementParameters
    {
        /// <summary>
        /// Joint probability of a V segment and an RV value, indexed as [V name][RV]; the J table
        /// has the same layout, and Probability and Write read both directly.
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> VRVPMF;
        public Dictionary<string, Dictionary<int, double>> JRJPMF;
        /// <summary>
        /// Joint D table indexed as [D name][RD1][RD2]; null means the model has no D factor, and
        /// Probability, Write, Factorize and both Marginalize methods check for that before use.
        /// </summary>
        public Dictionary<string, Dictionary<int, Dictionary<int, double>>> DRDPMF;
        
        /// <summary>
        /// Marginal probabilities of the
        ///     V/J/D gene segments
        /// </summary>
        public Dictionary<string, double> VPMF;
        /// <summary>
        /// Set only by Factorize as the sum of each segment's joint entries; DPMF is null when the
        /// source had no D table.
        /// </summary>
        public Dictionary<string, double> JPMF;
        public Dictionary<string, double> DPMF;

        /// <summary>
        /// Rearrangement Sequence/RV-gene-segment probabilities
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> RVonVPMF;
        /// <summary>
        /// Set only by Factorize: each entry is the joint entry divided by that segment's marginal,
        /// so the entries under one segment sum to 1 when its marginal is positive.
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> RJonJPMF;
        public Dictionary<string, Dictionary<int, Dictionary<int, double>>> RDonDPMF;

        /// <summary>
        /// N-region tables keyed by string; no method here fills them, WeightedMean combines them
        /// and WriteNs writes them.
        /// </summary>
        public Dictionary<string, double> VDNPMF;
        public Dictionary<string, double> DJNPMF;
        
        /// <summary>
        /// Constructor - Initializes internal variables
        /// </summary>
        public PMFOnRearrangementParameters()
        {
            // Only the three joint tables are created; the marginal, conditional and N-region
            // tables stay null until assigned.
            this.VRVPMF = new Dictionary<string, Dictionary<int, double>>();
            this.JRJPMF = new Dictionary<string, Dictionary<int, double>>();
            this.DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
        }

        /// <summary>
        /// Copy - Maintains internal variables
        /// </summary>
        /// <param name="pmf">Existing parameter lookup table</param>
        public PMFOnRearrangementParameters(PMFOnRearrangementParameters pmf)
        {
            // A null source gives the same empty tables as the default constructor.
            if( pmf == null )
            {
                this.VRVPMF = new Dictionary<string, Dictionary<int, double>>();
                this.JRJPMF = new Dictionary<string, Dictionary<int, double>>();
                this.DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
                return;
            }
            // Only the outer dictionaries are new: the inner dictionaries are the same objects as
            // in pmf, so editing an inner entry through either object shows in both. Marginal,
            // conditional and N-region tables are not copied and stay null.
            this.VRVPMF = new Dictionary<string, Dictionary<int, double>>(pmf.VRVPMF);
            this.JRJPMF = new Dictionary<string, Dictionary<int, double>>(pmf.JRJPMF);
            // A null D table in the source stays null here, so Probability treats events as the
            // source does (see the null check there).
            if( pmf.DRDPMF != null )
                this.DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>(pmf.DRDPMF);
            else
                this.DRDPMF = null;
        }

        /// <summary>
        /// Probability for rearranging as per these rules given
        /// a rearrangement parameter
        /// </summary>
        /// <param name="rp">Rearrangement Parameters</param>
        /// <returns>Probability</returns>
        public double Probability(RearrangementParameters rp)
        {
            // Running product of the V, J and optional D factors.
            double probability = 1;

            // Both the segment name and its parameter must be present, otherwise the event gets
            // probability 0 at once. Example: with VRVPMF["X"][3] = 0.2, JRJPMF["Y"][1] = 0.5 and
            // a null D table, an event with V "X", RV 3, J "Y" and RJ 1 gives 0.2 × 0.5 = 0.1.
            if (this.VRVPMF.ContainsKey(rp.VGeneSegmentName) && this.VRVPMF[rp.VGeneSegmentName].ContainsKey(rp.RV))
                probability *= this.VRVPMF[rp.VGeneSegmentName][rp.RV];
            else return 0;
            if (this.JRJPMF.ContainsKey(rp.JGeneSegmentName) && this.JRJPMF[rp.JGeneSegmentName].ContainsKey(rp.RJ))
                probability *= this.JRJPMF[rp.JGeneSegmentName][rp.RJ];
            else return 0;
            // All three D keys must match; if the D table is null the D factor is skipped and the
            // result is V × J only.
            if (this.DRDPMF != null && this.DRDPMF.ContainsKey(rp.DGeneSegmentName) &&
                this.DRDPMF[rp.DGeneSegmentName].ContainsKey(rp.RD1) &&
                this.DRDPMF[rp.DGeneSegmentName][rp.RD1].ContainsKey(rp.RD2))
                probability *= this.DRDPMF[rp.DGeneSegmentName][rp.RD1][rp.RD2];
            else if (this.DRDPMF != null) // The object is DV and a gene without parameters is called
                return 0;
            return probability;
        }

        /// <summary>
        /// Write rearrangement sequence probability mass function to a string
        /// </summary>
        /// <param name="pmf">Rearrangement sequence probability mass function</param>
        /// <returns>Contents of a file, "s\tJ\tp"</returns>
        public static string Write(PMFOnRearrangementParameters pmf)
        {
            // V and J lines carry three fields and D lines four, with no type tag, so Read tells
            // the types apart by the segment name. Numbers use the current culture, as does
            // double.Parse in Read.
            StringBuilder sb = new StringBuilder();

            // Output order is all V lines, then all J lines, then D lines.
            foreach (KeyValuePair<string, Dictionary<int, double>> kvpV in pmf.VRVPMF)
            {
                foreach (KeyValuePair<int, double> kvpRv in kvpV.Value)
                {
                    sb.AppendLine(kvpV.Key
                        + "\t" + kvpRv.Key
                        + "\t" + kvpRv.Value);
                }
            }
            foreach (KeyValuePair<string, Dictionary<int, double>> kvpJ in pmf.JRJPMF)
            {
                foreach (KeyValuePair<int, double> kvpRj in kvpJ.Value)
                {
                    sb.AppendLine(kvpJ.Key
                        + "\t" + kvpRj.Key
                        + "\t" + kvpRj.Value);
                }
            }
            // A model without D writes no D lines, and Read turns a file with no D rows back into
            // a null D table.
            if (pmf.DRDPMF != null)
            {
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvpD in pmf.DRDPMF)
                {
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvpRd1 in kvpD.Value)
                    {
                        foreach (KeyValuePair<int, double> kvpRd2 in kvpRd1.Value)
                        {
                            sb.AppendLine(kvpD.Key
                                + "\t" + kvpRd1.Key
                                + "\t" + kvpRd2.Key
                                + "\t" + kvpRd2.Value);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Write N-region probability mass functions to a string
        /// </summary>
        /// <param name="pmf">Rearrangement sequence probability mass function</param>
        /// <returns>Contents of a file</returns>
        public static string WriteNs(PMFOnRearrangementParameters pmf)
        {
            // Each line is tagged "VDN" or "DJN", followed by the key and the probability.
            StringBuilder sb = new StringBuilder();

            // Neither table is checked for null, so VDNPMF and DJNPMF must be assigned before this
            // is called.
            foreach (KeyValuePair<string, double> kvpVDN in pmf.VDNPMF)
                sb.AppendLine("VDN\t" + kvpVDN.Key + "\t" + kvpVDN.Value);

            foreach (KeyValuePair<string, double> kvpDJN in pmf.DJNPMF)
                sb.AppendLine("DJN\t" + kvpDJN.Key + "\t" + kvpDJN.Value);
            
            return sb.ToString();
        }

        /// <summary>
        /// Write factorized rearrangement sequence probability mass function to strings
        /// </summary>
        /// <param name="pmf">Rearrangement sequence probability mass function</param>
        /// <returns>Contents of the files for gene segments, RV, RJ and RD</returns>
        public static string[] WriteFactors(PMFOnRearrangementParameters pmf)
        {
            // The V, J and D marginals all go into one string as "name\tp" lines; any table that
            // is null is skipped.
            StringBuilder sbv = new StringBuilder();
            if (pmf.VPMF != null)
            {
                foreach (KeyValuePair<string, double> kvp in pmf.VPMF)
                    sbv.AppendLine(kvp.Key + "\t" + kvp.Value);
            }
            if (pmf.JPMF != null)
            {
                foreach (KeyValuePair<string, double> kvp in pmf.JPMF)
                    sbv.AppendLine(kvp.Key + "\t" + kvp.Value);
            }
            if (pmf.DPMF != null)
            {
                foreach (KeyValuePair<string, double> kvp in pmf.DPMF)
                    sbv.AppendLine(kvp.Key + "\t" + kvp.Value);
            }
            
            // Conditional RV tables are written as "name\tRV\tp", one line per entry.
            StringBuilder sbRv = new StringBuilder();
            if (pmf.RVonVPMF != null)
            {
                foreach (KeyValuePair<string, Dictionary<int, double>> kvpV in pmf.RVonVPMF)
                {
                    foreach (KeyValuePair<int, double> kvpRv in kvpV.Value)
                    {
                        sbRv.AppendLine(kvpV.Key
                            + "\t" + kvpRv.Key
                            + "\t" + kvpRv.Value);
                    }
                }
            }
            StringBuilder sbRj = new StringBuilder();
            if (pmf.RJonJPMF != null)
            {
                foreach (KeyValuePair<string, Dictionary<int, double>> kvpJ in pmf.RJonJPMF)
                {
                    foreach (KeyValuePair<int, double> kvpRj in kvpJ.Value)
                    {
                        sbRj.AppendLine(kvpJ.Key
                            + "\t" + kvpRj.Key
                            + "\t" + kvpRj.Value);
                    }
                }
            }
            // Conditional D lines are "name\tRD1\tRD2\tp".
            StringBuilder sbRd = new StringBuilder();
            if (pmf.RDonDPMF != null)
            {
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvpR1 in pmf.RDonDPMF)
                {
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvpR2 in kvpR1.Value)
                    {
                        foreach (KeyValuePair<int, double> kvpP in kvpR2.Value)
                        {
                            sbRd.AppendLine(kvpR1.Key
                                + "\t" + kvpR2.Key
                                + "\t" + kvpP.Key
                                + "\t" + kvpP.Value);
                        }
                    }
                }
            }

            // The order is marginals, RV given V, RJ given J, and RD given D; an absent table
            // gives an empty string in its slot.
            return new string[] { sbv.ToString(), sbRv.ToString(), sbRj.ToString(), sbRd.ToString() };
        }

        /// <summary>
        /// Read a rearrangement sequence probability mass function from a file
        /// </summary>
        /// <param name="filename">File with lines "V\tRV\tp" or "J\tRJ\tp" or "D\tRD1\tRD2\tp"</param>
        /// <returns>Rearrangement sequence probability mass function</returns>
        public static PMFOnRearrangementParameters Read(string filename)
        {
            // Starts from empty joint tables; marginal, conditional and N-region tables stay null.
            PMFOnRearrangementParameters pmf = new PMFOnRearrangementParameters();

            RaggedTable rtPMF = new RaggedTable(filename);
            // Records whether any D row appeared, so the D table can be set to null afterwards.
            bool bD = false;
            for (int i = 0; i < rtPMF.NRows; i++)
            {
                // The segment type is the character at index 3 of the first field; a name shorter
                // than four characters throws, and a row whose fourth character is not V, J or D
                // is skipped.
                if (rtPMF.Data[i][0][3] == 'V')
                {
                    if (!pmf.VRVPMF.ContainsKey(rtPMF.Data[i][0]))
                        pmf.VRVPMF.Add(rtPMF.Data[i][0], new Dictionary<int, double>());
                    int rv = int.Parse(rtPMF.Data[i][1]);
                    double p = double.Parse(rtPMF.Data[i][2]);
                    // Add throws on a repeated (segment, RV) pair, so each pair may appear only
                    // once in the file; the same holds for J pairs and D triples.
                    pmf.VRVPMF[rtPMF.Data[i][0]].Add(rv, p);
                }
                else if (rtPMF.Data[i][0][3] == 'J')
                {
                    if (!pmf.JRJPMF.ContainsKey(rtPMF.Data[i][0]))
                        pmf.JRJPMF.Add(rtPMF.Data[i][0], new Dictionary<int, double>());
                    int rj = int.Parse(rtPMF.Data[i][1]);
                    double p = double.Parse(rtPMF.Data[i][2]);
                    pmf.JRJPMF[rtPMF.Data[i][0]].Add(rj, p);
                }
                else if (rtPMF.Data[i][0][3] == 'D')
                {
                    bD = true;
                    if (!pmf.DRDPMF.ContainsKey(rtPMF.Data[i][0]))
                        pmf.DRDPMF.Add(rtPMF.Data[i][0], new Dictionary<int, Dictionary<int, double>>());
                    // D rows have RD1 in column 1, RD2 in column 2 and the probability in column
                    // 3, one column more than V and J rows.
                    int rd1 = int.Parse(rtPMF.Data[i][1]);
                    if (!pmf.DRDPMF[rtPMF.Data[i][0]].ContainsKey(rd1))
                        pmf.DRDPMF[rtPMF.Data[i][0]].Add(rd1, new Dictionary<int, double>());
                    int rd2 = int.Parse(rtPMF.Data[i][2]);
                    double p = double.Parse(rtPMF.Data[i][3]);
                    pmf.DRDPMF[rtPMF.Data[i][0]][rd1].Add(rd2, p);
                }
            }
            // With no D rows the table becomes null, so Probability returns V × J alone for this
            // model.
            if (!bD)
                pmf.DRDPMF = null;

            return pmf;
        }

        /// <summary>
        /// Average Operator over RPMFs weighted by a probability vector
        /// </summary>
        /// <param name="p1">RPMF $1</param>
        /// <param name="p2">RPMF $2</param>
        /// <param name="weight">Vector</param>
        /// <returns>RPMF</returns>
        public static PMFOnRearrangementParameters WeightedMean(PMFOnRearrangementParameters p1, PMFOnRearrangementParameters p2, double[] weight)
        {
            // Only weight[0] and weight[1] are used, and they are not normalized: each result
            // entry is w0·p1 + w1·p2. Example: weights 0.3 and 0.7 with an entry of 0.2 in p1 and
            // 0.4 in p2 give 0.06 + 0.28 = 0.34, and an entry found only in p1 gives 0.06.
            if (weight.Length < 2)
                throw new ArgumentException("weight vector must have two components");
            PMFOnRearrangementParameters rpmf = new PMFOnRearrangementParameters();
            rpmf.VRVPMF = PMFOnRearrangementParameters.WeightedMean(p1.VRVPMF, p2.VRVPMF, weight);
            rpmf.JRJPMF = PMFOnRearrangementParameters.WeightedMean(p1.JRJPMF, p2.JRJPMF, weight);
            // If either model lacks a D table, the blend has none either.
            rpmf.DRDPMF = PMFOnRearrangementParameters.WeightedMean(p1.DRDPMF, p2.DRDPMF, weight);
            // The N-region blend is null when p2's table is null; when only p1's is null, p2's
            // entries are just scaled by weight[1].
            rpmf.VDNPMF = PMFOnRearrangementParameters.WeightedMean(p1.VDNPMF, p2.VDNPMF, weight);
            rpmf.DJNPMF = PMFOnRearrangementParameters.WeightedMean(p1.DJNPMF, p2.DJNPMF, weight);
            // The marginal and conditional tables are not blended and stay null in the result.
            return rpmf;
        }
        /// <summary>
        /// 1-D Dictionary Mean on Weighted R index
        /// </summary>
        private static Dictionary<int, double> WeightedMean(Dictionary<int, double> p1, Dictionary<int, double> p2, double[] weight)
        {
            // The result holds the union of keys, and a key absent from one input counts as zero
            // from it.
            if (p1 == null || p2 == null)
                return null;
            Dictionary<int, double> d = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double> kvp in p1)
            {
                d.Add(kvp.Key, weight[0] * kvp.Value);
            }
            foreach (KeyValuePair<int, double> kvp in p2)
            {
                if (!d.ContainsKey(kvp.Key))
                {
                    d.Add(kvp.Key, weight[1] * kvp.Value);
                }
                else
                {
                    d[kvp.Key] += weight[1] * kvp.Value;
                }
            }
            return d;
        }
        /// <summary>
        /// The union of segment names and of inner keys is taken at both levels, and a missing
        /// entry contributes zero; either input being null gives null.
        /// </summary>
        public static Dictionary<string, Dictionary<int, double>> WeightedMean(Dictionary<string, Dictionary<int, double>> p1, Dictionary<string, Dictionary<int, double>> p2, double[] weight)
        {
            if (p1 == null || p2 == null)
                return null;
            Dictionary<string, Dictionary<int, double>> d = new Dictionary<string,Dictionary<int,double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp1 in p1)
            {
                d.Add(kvp1.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, double> kvp2 in kvp1.Value)
                {
                    d[kvp1.Key].Add(kvp2.Key, kvp2.Value * weight[0]);
                }
            }
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp1 in p2)
            {
                if (d.ContainsKey(kvp1.Key))
                {
                    foreach (KeyValuePair<int, double> kvp2 in kvp1.Value)
                    {
                        if (!d[kvp1.Key].ContainsKey(kvp2.Key))
                        {
                            d[kvp1.Key].Add(kvp2.Key, 0.0);
                        }
                        d[kvp1.Key][kvp2.Key] += weight[1] * kvp2.Value;
                    }
                }
                else
                {
                    // A segment found only in p2 gets its entries scaled by weight[1] alone.
                    d.Add(kvp1.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, double> kvp in kvp1.Value)
                    {
                        d[kvp1.Key].Add(kvp.Key, kvp.Value * weight[1]);
                    }
                }
            }
            return d;
        }
        /// <summary>
        /// Unlike the other overloads, a null p1 is treated as empty, and only a null p2 gives
        /// null.
        /// </summary>
        public static Dictionary<string, double> WeightedMean(Dictionary<string, double> p1, Dictionary<string, double> p2, double[] weight)
        {
            if (p2 == null)
                return null;
            Dictionary<string, double> d = new Dictionary<string, double>();
            if( p1 != null )
            {
                foreach (KeyValuePair<string, double> kvp in p1)
                {
                    d.Add(kvp.Key, kvp.Value * weight[0]);
                }
            }
            foreach (KeyValuePair<string, double> kvp in p2)
            {
                if (!d.ContainsKey(kvp.Key))
                {
                    d.Add(kvp.Key, 0.0);
                }
                d[kvp.Key] += kvp.Value * weight[1];
            }
            return d;
        }
        /// <summary>
        /// The same union-and-sum as the two-level overload, carried one level deeper for the RD1
        /// and RD2 keys.
        /// </summary>
        public static Dictionary<string, Dictionary<int, Dictionary<int, double>>> WeightedMean(Dictionary<string, Dictionary<int, Dictionary<int, double>>> p1, Dictionary<string, Dictionary<int, Dictionary<int, double>>> p2, double[] weight)
        {
            if (p1 == null || p2 == null)
                return null;
            Dictionary<string, Dictionary<int, Dictionary<int, double>>> d = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
            foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp1 in p1)
            {
                d.Add(kvp1.Key, new Dictionary<int, Dictionary<int, double>>());
                foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp1.Value)
                {
                    d[kvp1.Key].Add(kvp2.Key, new Dictionary<int, double>());
                    foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                    {
                        d[kvp1.Key][kvp2.Key].Add(kvp3.Key, kvp3.Value * weight[0]);
                    }
                }
            }
            foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp1 in p2)
            {
                // A D segment found only in p2 is copied whole, with each entry scaled by
                // weight[1].
                if (!d.ContainsKey(kvp1.Key))
                {
                    d.Add(kvp1.Key, new Dictionary<int, Dictionary<int, double>>());
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp1.Value)
                    {
                        d[kvp1.Key].Add(kvp2.Key, new Dictionary<int, double>());
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            d[kvp1.Key][kvp2.Key].Add(kvp3.Key, kvp3.Value * weight[1]);
                        }
                    }
                }
                else
                {
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp1.Value)
                    {
                        // An RD1 block found only in p2 is copied with weight[1], and continue
                        // skips the entry-by-entry merge below, which would otherwise add the same
                        // values a second time.
                        if (!d[kvp1.Key].ContainsKey(kvp2.Key))
                        {
                            d[kvp1.Key].Add(kvp2.Key, new Dictionary<int, double>());
                            foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                            {
                                d[kvp1.Key][kvp2.Key].Add(kvp3.Key, kvp3.Value * weight[1]);
                            }
                            continue;
                        }
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            if (!d[kvp1.Key][kvp2.Key].ContainsKey(kvp3.Key))
                                d[kvp1.Key][kvp2.Key].Add(kvp3.Key, kvp3.Value * weight[1]);
                            else
                                d[kvp1.Key][kvp2.Key][kvp3.Key] += kvp3.Value * weight[1];
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Factorize a PMF on Rearrangements
        /// </summary>
        public static PMFOnRearrangementParameters Factorize(PMFOnRearrangementParameters p)
        {
            // The result's joint tables are left empty or null; it carries the marginals and
            // conditionals and nothing else.
            PMFOnRearrangementParameters f = new PMFOnRearrangementParameters();

            // V
            f.VPMF = new Dictionary<string, double>();
            // The marginal of a V segment is the sum of its joint entries over all RV values.
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.VRVPMF)
            {
                if (!f.VPMF.ContainsKey(kvp.Key))
                    f.VPMF.Add(kvp.Key, 0.0);
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    f.VPMF[kvp.Key] += kvp2.Value;
                }
            }
            f.RVonVPMF = new Dictionary<string, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.VRVPMF)
            {
                if (!f.RVonVPMF.ContainsKey(kvp.Key))
                    f.RVonVPMF.Add(kvp.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    // Conditional = joint / marginal. Example: entries 0.1 and 0.3 give a marginal
                    // of 0.4 and conditionals 0.25 and 0.75. A marginal that is not positive gives
                    // 0 for each entry instead of a division.
                    if (f.VPMF[kvp.Key] > 0.0)
                        f.RVonVPMF[kvp.Key].Add(kvp2.Key, kvp2.Value / f.VPMF[kvp.Key]);
                    else
                        f.RVonVPMF[kvp.Key].Add(kvp2.Key, 0.0);
                }
            }
            // J
            f.JPMF = new Dictionary<string, double>();
            // J is handled the same way as V: first a marginal over RJ, then division by it.
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.JRJPMF)
            {
                if (!f.JPMF.ContainsKey(kvp.Key))
                    f.JPMF.Add(kvp.Key, 0.0);
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    f.JPMF[kvp.Key] += kvp2.Value;
                }
            }
            f.RJonJPMF = new Dictionary<string, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.JRJPMF)
            {
                if (!f.RJonJPMF.ContainsKey(kvp.Key))
                    f.RJonJPMF.Add(kvp.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (f.JPMF[kvp.Key] > 0.0)
                        f.RJonJPMF[kvp.Key].Add(kvp2.Key, kvp2.Value / f.JPMF[kvp.Key]);
                    else
                        f.RJonJPMF[kvp.Key].Add(kvp2.Key, 0.0);
                }
            }
            // D
            if (p.DRDPMF != null)
            {
                // The D marginal sums over every (RD1, RD2) pair of the segment, and the
                // conditional below divides each pair by it.
                f.DPMF = new Dictionary<string, double>();
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp in p.DRDPMF)
                {
                    if (!f.DPMF.ContainsKey(kvp.Key))
                        f.DPMF.Add(kvp.Key, 0.0);
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp.Value)
                    {
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            f.DPMF[kvp.Key] += kvp3.Value;
                        }
                    }
                }
                f.RDonDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp in p.DRDPMF)
                {
                    if (!f.RDonDPMF.ContainsKey(kvp.Key))
                        f.RDonDPMF.Add(kvp.Key, new Dictionary<int, Dictionary<int, double>>());
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp.Value)
                    {
                        if (!f.RDonDPMF[kvp.Key].ContainsKey(kvp2.Key))
                            f.RDonDPMF[kvp.Key].Add(kvp2.Key, new Dictionary<int, double>());
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            if (f.DPMF[kvp.Key] > 0.0)
                                f.RDonDPMF[kvp.Key][kvp2.Key].Add(kvp3.Key, kvp3.Value / f.DPMF[kvp.Key]);
                            else
                                f.RDonDPMF[kvp.Key][kvp2.Key].Add(kvp3.Key, 0.0);
                        }
                    }
                }
            }
            else
            {
                // Without D, DPMF and the joint D table become null and RDonDPMF stays null, so
                // WriteFactors leaves the D parts empty.
                f.DPMF = null;
                f.DRDPMF = null;
            }
            return f;
        }

        /// <summary>
        /// Marginalize over alleles
        /// </summary>
        public static PMFOnRearrangementParameters MarginalizeOverAlleles(PMFOnRearrangementParameters p)
        {
            PMFOnRearrangementParameters m = new PMFOnRearrangementParameters();

            // V
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.VRVPMF)
            {
                // The allele suffix is cut at the first '*'; a name without '*' is kept as it is.
                // Example: "A*01" and "A*02" both become "A", and their probabilities for the same
                // RV are added together.
                string gene = kvp.Key.Split('*')[0];
                if (!m.VRVPMF.ContainsKey(gene))
                    m.VRVPMF.Add(gene, new Dictionary<int, double>());
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!m.VRVPMF[gene].ContainsKey(kvp2.Key))
                        m.VRVPMF[gene].Add(kvp2.Key, 0.0);
                    m.VRVPMF[gene][kvp2.Key] += kvp2.Value;
                }
            }
            // J
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.JRJPMF)
            {
                // J names are merged the same way as V names.
                string gene = kvp.Key.Split('*')[0];
                if (!m.JRJPMF.ContainsKey(gene))
                    m.JRJPMF.Add(gene, new Dictionary<int, double>());
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!m.JRJPMF[gene].ContainsKey(kvp2.Key))
                        m.JRJPMF[gene].Add(kvp2.Key, 0.0);
                    m.JRJPMF[gene][kvp2.Key] += kvp2.Value;
                }
            }
            // D
            if (p.DRDPMF != null)
            {
                // D entries are summed per (RD1, RD2) pair under the shortened name.
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp in p.DRDPMF)
                {
                    string gene = kvp.Key.Split('*')[0];
                    if (!m.DRDPMF.ContainsKey(gene))
                        m.DRDPMF.Add(gene, new Dictionary<int, Dictionary<int, double>>());
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp.Value)
                    {
                        if (!m.DRDPMF[gene].ContainsKey(kvp2.Key))
                            m.DRDPMF[gene].Add(kvp2.Key, new Dictionary<int, double>());
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            if (!m.DRDPMF[gene][kvp2.Key].ContainsKey(kvp3.Key))
                                m.DRDPMF[gene][kvp2.Key].Add(kvp3.Key, 0.0);
                            m.DRDPMF[gene][kvp2.Key][kvp3.Key] += kvp3.Value;
                        }
                    }
                }
            }
            else
            {
                // A model without D keeps a null D table, as Read gives it.
                m.DRDPMF = null;
            }
            return m;
        }

        /// <summary>
        /// Marginalize over genes of the same type
        /// </summary>
        public static PMFOnRearrangementParameters MarginalizeOverGenes(PMFOnRearrangementParameters p)
        {
            // Only the joint tables are pooled; the marginal, conditional and N-region tables stay
            // null in the result.
            PMFOnRearrangementParameters m = new PMFOnRearrangementParameters();
            
            // V
            string sGell = "IGHV";
            // Every V entry is pooled under one fixed key and summed per RV whatever its segment
            // name, so Probability on the result matches only events whose V name equals that key.
            m.VRVPMF.Add(sGell, new Dictionary<int, double>());
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.VRVPMF)
            {
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!m.VRVPMF[sGell].ContainsKey(kvp2.Key))
                        m.VRVPMF[sGell].Add(kvp2.Key, 0.0);
                    m.VRVPMF[sGell][kvp2.Key] += kvp2.Value;
                }
            }
            // J
            sGell = "IGHJ";
            // J entries are pooled under their own fixed key, summed per RJ.
            m.JRJPMF.Add(sGell, new Dictionary<int, double>());
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in p.JRJPMF)
            {
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!m.JRJPMF[sGell].ContainsKey(kvp2.Key))
                        m.JRJPMF[sGell].Add(kvp2.Key, 0.0);
                    m.JRJPMF[sGell][kvp2.Key] += kvp2.Value;
                }
            }
            // D
            if (p.DRDPMF != null)
            {
                sGell = "IGHD";
                // D entries from every segment are summed per (RD1, RD2) pair under one fixed key.
                m.DRDPMF.Add(sGell, new Dictionary<int, Dictionary<int, double>>());
                foreach (KeyValuePair<string, Dictionary<int, Dictionary<int, double>>> kvp in p.DRDPMF)
                {
                    foreach (KeyValuePair<int, Dictionary<int, double>> kvp2 in kvp.Value)
                    {
                        if (!m.DRDPMF[sGell].ContainsKey(kvp2.Key))
                            m.DRDPMF[sGell].Add(kvp2.Key, new Dictionary<int, double>());
                        foreach (KeyValuePair<int, double> kvp3 in kvp2.Value)
                        {
                            if (!m.DRDPMF[sGell][kvp2.Key].ContainsKey(kvp3.Key))
                                m.DRDPMF[sGell][kvp2.Key].Add(kvp3.Key, 0.0);
                            m.DRDPMF[sGell][kvp2.Key][kvp3.Key] += kvp3.Value;
                        }
                    }
                }
            }
            else
            {
                m.DRDPMF = null;
            }
            return m;
        }
                
    }
}
