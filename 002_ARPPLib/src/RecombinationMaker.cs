/*
 * Simulates V(D)J rearrangements from a probability model over rearrangement parameters. The
 * constructor factorizes the model, turns each marginal into a sampler and indexes the gene
 * segments by name. MakeVDJs then draws parameter sets and builds each sequence with
 * MakeCharSequence. It records each draw in Parameters under the same index string that names the
 * sequence. The other Make methods rebuild a sequence from given parameters, as characters, as
 * bytes or as one probability vector per position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;
using MMLib3;
using Troschuetz.Random.Generators;
using Troschuetz.Random.Distributions.Discrete;
using Troschuetz.Random;
using MathNet.Numerics.LinearAlgebra;


namespace ARPPLib
{
    public class RecombinationMaker
    {
        public Dictionary<SegmentType, GeneSegmentLibrary<byte>> GeneSegmentLibraries;
        private static MT19937Generator generator = new MT19937Generator();
        /// <summary>
        /// Name-to-segment lookup of every V and J segment, plus D segments for heavy chains,
        /// including second-level children; the Make methods read bases and PRegionLength from it.
        /// </summary>
        private Dictionary<string, GeneSegment<byte>> sequences;

        public PMF<string> VPMF;
        public PMF<string> DPMF;
        public PMF<string> JPMF;
        public Dictionary<string, PMF<int>> RVOnVPMF;
        /// <summary>
        /// Joint D trim distribution for each D name; each outcome is an {RD1, RD2} pair.
        /// </summary>
        public Dictionary<string, PMF<int[]>> RDOnDPMF;
        public Dictionary<string, PMF<int>> RJOnJPMF;
        /// <summary>
        /// Uses the same constant outcomes and weights as DJNBuilder; getNRegion draws from
        /// whichever builder it is given.
        /// </summary>
        public PMF<byte> VDNBuilder;
        public PMF<byte> DJNBuilder;
        public PMF<string> VDNPMF;
        public PMF<string> DJNPMF;
        

        public ChainType Chain;
        /// <summary>
        /// Replaced by each MakeVDJs call; the key i.ToString() matches the name of the i-th
        /// generated polynucleotide.
        /// </summary>
        public Dictionary<string, RearrangementParameters> Parameters;


        public RecombinationMaker(GeneSegmentLibraryCollection gslc, PMFOnRearrangementParameters pmf)
        {
            this.GeneSegmentLibraries = gslc.GeneSegmentLibraries;
            // The factorized model replaces the argument before any samplers are built from it.
            pmf = PMFOnRearrangementParameters.Factorize(pmf);
            makePMFs(pmf);

            sequences = new Dictionary<string, GeneSegment<byte>>();
            // Each segment listed under GeneSegmentTree[1] is indexed, followed by any children
            // that GeneSegmentTree[2] holds under that segment's name; Dictionary.Add throws if
            // two segments share a name.
            foreach (var norm in gslc.GeneSegmentLibraries[SegmentType.V].GeneSegmentTree[1])
            {
                foreach (var gs in norm.Value)
                {
                    sequences.Add(gs.Pn.Name, gs);
                    if (gslc.GeneSegmentLibraries[SegmentType.V].GeneSegmentTree[2].ContainsKey(gs.Pn.Name))
                    {
                        foreach (var child in gslc.GeneSegmentLibraries[SegmentType.V].GeneSegmentTree[2][gs.Pn.Name])
                        {
                            sequences.Add(child.Pn.Name, child);
                        }
                    }
                }
            }
            foreach (var norm in gslc.GeneSegmentLibraries[SegmentType.J].GeneSegmentTree[1])
            {
                foreach (var gs in norm.Value)
                {
                    sequences.Add(gs.Pn.Name, gs);
                    if (gslc.GeneSegmentLibraries[SegmentType.J].GeneSegmentTree[2].ContainsKey(gs.Pn.Name))
                    {
                        foreach (var child in gslc.GeneSegmentLibraries[SegmentType.J].GeneSegmentTree[2][gs.Pn.Name])
                        {
                            sequences.Add(child.Pn.Name, child);
                        }
                    }
                }
            }
            // D segments are indexed only for heavy chains, so D names resolve in the Make methods
            // only in that case.
            if (gslc.Chain == ChainType.Heavy)
            {
                foreach (var norm in gslc.GeneSegmentLibraries[SegmentType.D].GeneSegmentTree[1])
                {
                    foreach (var gs in norm.Value)
                    {
                        sequences.Add(gs.Pn.Name, gs);
                        if (gslc.GeneSegmentLibraries[SegmentType.D].GeneSegmentTree[2].ContainsKey(gs.Pn.Name))
                        {
                            foreach (var child in gslc.GeneSegmentLibraries[SegmentType.D].GeneSegmentTree[2][gs.Pn.Name])
                            {
                                sequences.Add(child.Pn.Name, child);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each marginal dictionary into parallel key and probability arrays for a PMF
        /// sampler; the two lists are cleared and reused between marginals.
        /// </summary>
        private void makePMFs(PMFOnRearrangementParameters pmf)
        {
            List<string> names = new List<string>();
            List<double> probabilities = new List<double>();

            foreach(var v in pmf.VPMF)
            {
                names.Add(v.Key);
                probabilities.Add(v.Value);
            }
            VPMF = new PMF<string>(names.ToArray(), probabilities.ToArray());

            names.Clear();
            probabilities.Clear();
            foreach (var v in pmf.JPMF)
            {
                names.Add(v.Key);
                probabilities.Add(v.Value);
            }
            JPMF = new PMF<string>(names.ToArray(), probabilities.ToArray());

            names.Clear();
            probabilities.Clear();
            // DPMF stays null when the model has no D marginal, and MakeVDJs checks this to skip
            // all D drawing.
            if (pmf.DPMF != null)
            {
                foreach (var v in pmf.DPMF)
                {
                    names.Add(v.Key);
                    probabilities.Add(v.Value);
                }
                DPMF = new PMF<string>(names.ToArray(), probabilities.ToArray());
            }

            RVOnVPMF = new Dictionary<string, PMF<int>>();
            foreach(var v in pmf.RVonVPMF)
            {
                List<int> rval = new List<int>();
                List<double> probabs = new List<double>();
                foreach (var trim in v.Value)
                {
                    rval.Add(trim.Key);
                    probabs.Add(trim.Value);
                }
                // Segments with an empty trim distribution get no entry here, yet MakeVDJs looks
                // up the trim PMF of every name it draws.
                if (rval.Count > 0)
                {
                    RVOnVPMF.Add(v.Key, new PMF<int>(rval.ToArray(), probabs.ToArray()));
                }
            }

            RJOnJPMF = new Dictionary<string, PMF<int>>();
            foreach (var v in pmf.RJonJPMF)
            {
                List<int> rval = new List<int>();
                List<double> probabs = new List<double>();
                foreach (var trim in v.Value)
                {
                    rval.Add(trim.Key);
                    probabs.Add(trim.Value);
                }
                if (rval.Count > 0)
                {
                    RJOnJPMF.Add(v.Key, new PMF<int>(rval.ToArray(), probabs.ToArray()));
                }
            }

            if (pmf.RDonDPMF != null)
            {
                RDOnDPMF = new Dictionary<string, PMF<int[]>>();
                foreach (var v in pmf.RDonDPMF)
                {
                    List<int[]> rval = new List<int[]>();
                    List<double> probabs = new List<double>();
                    // The nested RD1, RD2, probability map is flattened into pairs weighted by the
                    // innermost value; for example, {3: {0: 0.2, 1: 0.1}} yields [3, 0] at 0.2 and
                    // [3, 1] at 0.1.
                    foreach (var rd1 in v.Value)
                    {
                        foreach (var rd2 in rd1.Value)
                        {
                            rval.Add(new int[] { rd1.Key, rd2.Key });
                            probabs.Add(rd2.Value);
                        }
                    }
                    if (rval.Count > 0)
                    {
                        RDOnDPMF.Add(v.Key, new PMF<int[]>(rval.ToArray(), probabs.ToArray()));
                    }
                }
            }


            //VDN and DJN PMFs
            {
                // Both builders share these five outcomes and weights; a draw of 0, weighted
                // 0.387, is what ends getNRegion.
                byte[] indices = new byte[] { 0, 1, 2, 4, 8 };

                double[] vdnProbs = new double[] { 0.387, 0.196, 0.254, 0.120, 0.043 };

                VDNBuilder = new PMF<byte>(indices, vdnProbs);
                DJNBuilder = new PMF<byte>(indices, vdnProbs);
            }
        }



        public PolynucleotideCollection<char> MakeVDJs(int number, RearrangementParameters fixedParameters, IRandomSequenceGenerator VDNGenerator, IRandomSequenceGenerator DJNGenerator)
        {
            // Parameters is replaced, so only the latest call's draws are kept.
            Parameters = new Dictionary<string, RearrangementParameters>();

            PolynucleotideCollection<char> pc = new PolynucleotideCollection<char>();
            for (int i = 0; i < number; i++)
            {
                RearrangementParameters rp = new RearrangementParameters();

                // The literal "RANDOM" in a fixed field means the choice is drawn; any other value
                // is used as given.
                if (fixedParameters.JGeneSegmentName != "RANDOM")
                {
                    rp.JGeneSegmentName = fixedParameters.JGeneSegmentName;
                }
                else
                {
                    rp.JGeneSegmentName = JPMF.Next();
                }
                // Each trim is drawn from the distribution for the segment just chosen, so the
                // segment has to be set first.
                rp.RJ = RJOnJPMF[rp.JGeneSegmentName].Next();

                if (DPMF != null)
                {
                    if (fixedParameters.DGeneSegmentName == "RANDOM")
                    {
                        rp.DGeneSegmentName = DPMF.Next();
                    }
                    else
                    {
                        rp.DGeneSegmentName = fixedParameters.DGeneSegmentName;
                    }
                    // The N-region string is split into characters and converted to one
                    // probability vector per base; nVDN records its length.
                    rp.VDN = Converter.ToPMFs(VDNGenerator.Next().ToArray());
                    rp.nVDN = rp.VDN.Length;
                    // q[0] is RD1 and q[1] is RD2, matching the pair order built in makePMFs.
                    var q = RDOnDPMF[rp.DGeneSegmentName].Next();
                    rp.RD2 = q[1];
                    rp.RD1 = q[0];
                }

                // DJN is drawn whether or not a D model exists.
                rp.DJN = Converter.ToPMFs(DJNGenerator.Next().ToArray());
                rp.nDJN = rp.DJN.Length;
                if (fixedParameters.VGeneSegmentName != "RANDOM")
                {
                    rp.VGeneSegmentName = fixedParameters.VGeneSegmentName;
                }
                else
                {
                    rp.VGeneSegmentName = VPMF.Next();
                }
                rp.RV = RVOnVPMF[rp.VGeneSegmentName].Next();

                // Polynucleotides are named 0, 1, 2 and so on, in draw order.
                pc.AddMember(new Polynucleotide<char>(i.ToString(), MakeCharSequence(rp)));

                Parameters.Add(i.ToString(), rp);
            }
            return pc;
        }

        /// <summary>
        /// Draws codes until a 0 comes up or 30 codes have been drawn; for example, draws 2, 4, 0
        /// give [2, 4], and the 0 itself is never kept.
        /// </summary>
        private byte[] getNRegion(PMF<byte> builder)
        {
            int maxN = 30;

            List<byte> nadds = new List<byte>();
            for (int i = 0; i < maxN; i++)
            {
                byte itemX = builder.Next();
                if (itemX <= 0)
                {
                    break;
                }
                else
                {
                    nadds.Add(itemX);
                }
            }
            return nadds.ToArray();
        }

        /// <summary>
        /// Joins trimmed V, then VDN and trimmed D when a D is present, then DJN and trimmed J, and
        /// converts the bases to characters.
        /// </summary>
        public char[] MakeCharSequence(RearrangementParameters pars)
        {
            List<byte> seq = new List<byte>();

            int start = 0;
            // Subsequence end is used as an inclusive index, since J below reaches its last base
            // with Length - 1, so V keeps Length - RV - PRegionLength bases; for example, length
            // 296, RV 3 and PRegionLength 0 give end 292 and 293 bases.
            int end = sequences[pars.VGeneSegmentName].Pn.Seq.Length - pars.RV - sequences[pars.VGeneSegmentName].PRegionLength - 1;
            
            seq.AddRange(sequences[pars.VGeneSegmentName].Pn.Subsequence(start, end));

            
            // The D segment and VDN are skipped when the D name is "NULL" (drawn here without D)
            // or "No D" (parsed without D).
            if (pars.DGeneSegmentName != "NULL" && pars.DGeneSegmentName != "No D")
            {
                seq.AddRange(Converter.ToBytes(pars.VDN));

                start = pars.RD1 + sequences[pars.DGeneSegmentName].PRegionLength;
                end = sequences[pars.DGeneSegmentName].Pn.Seq.Length - pars.RD2 - sequences[pars.DGeneSegmentName].PRegionLength - 1;
                // When RD1 and RD2 together trim away the whole D, end falls below start and no D
                // bases are added, though VDN already was; for example, a 17-base D with RD1 8,
                // RD2 9 and PRegionLength 0 gives start 8 and end 7.
                if (end >= start)
                {
                    seq.AddRange(sequences[pars.DGeneSegmentName].Pn.Subsequence(start, end));
                }
            }

            seq.AddRange(Converter.ToBytes(pars.DJN));

            // J is trimmed only at its start, by RJ plus PRegionLength, and is kept through its
            // last base.
            start = pars.RJ + sequences[pars.JGeneSegmentName].PRegionLength;
            end = sequences[pars.JGeneSegmentName].Pn.Seq.Length - 1;
            seq.AddRange(sequences[pars.JGeneSegmentName].Pn.Subsequence(start, end));
            return Converter.ToChars(seq.ToArray());
        }

        /// <summary>
        /// Keeps V through Last + 3, then VDN, then J from its conserved position onward. There
        /// is no D segment and no DJN.
        /// </summary>
        public char[] MakeCharSequenceWithCDR3(RearrangementParameters pars)
        {
            List<byte> seq = new List<byte>();

            int start = 0;
            // The V and J bounds come from library feature positions rather than from the RV and
            // RJ trims, while the bases still come from the sequences lookup.
            int end = GeneSegmentLibraries[SegmentType.V].GetGeneSegment(pars.VGeneSegmentName).Features[GeneFeatures.Last] + 3;

            seq.AddRange(sequences[pars.VGeneSegmentName].Pn.Subsequence(start, end));

            
            seq.AddRange(Converter.ToBytes(pars.VDN));

            start = GeneSegmentLibraries[SegmentType.J].GetGeneSegment(pars.JGeneSegmentName).Features[GeneFeatures.JInvStart];
            end = sequences[pars.JGeneSegmentName].Pn.Seq.Length - 1;
            seq.AddRange(sequences[pars.JGeneSegmentName].Pn.Subsequence(start, end));
            return Converter.ToChars(seq.ToArray());
        }

        public byte[] MakeByteSequenceWithCDR3(RearrangementParameters pars)
        {
            List<byte> seq = new List<byte>();

            int start = 0;
            // Stops V at Last + 2, one base shorter than MakeCharSequenceWithCDR3, and returns
            // bytes without converting them to characters.
            int end = GeneSegmentLibraries[SegmentType.V].GetGeneSegment(pars.VGeneSegmentName).Features[GeneFeatures.Last] + 2;

            seq.AddRange(sequences[pars.VGeneSegmentName].Pn.Subsequence(start, end));


            seq.AddRange(Converter.ToBytes(pars.VDN));

            start = GeneSegmentLibraries[SegmentType.J].GetGeneSegment(pars.JGeneSegmentName).Features[GeneFeatures.JInvStart];
            end = sequences[pars.JGeneSegmentName].Pn.Seq.Length - 1;
            seq.AddRange(sequences[pars.JGeneSegmentName].Pn.Subsequence(start, end));
            return seq.ToArray();
        }
        
        /// <summary>
        /// Builds one probability vector per position: germline bases are turned into vectors
        /// through Converter.ToPMFs, while VDN and DJN are appended as stored and skipped when
        /// null.
        /// </summary>
        public double[][] MakePMFSequence(RearrangementParameters pars)
        {
            List<double[]> seq = new List<double[]>();

            int start = 0;
            int end = sequences[pars.VGeneSegmentName].Pn.Seq.Length-pars.RV - sequences[pars.VGeneSegmentName].PRegionLength - 1;

            seq.AddRange(Converter.ToPMFs(sequences[pars.VGeneSegmentName].Pn.Subsequence(start, end)));

            if (pars.VDN != null)
            {
                seq.AddRange(pars.VDN);
            }
            // Only "No D" skips D here, whereas MakeCharSequence also skips "NULL".
            if (pars.DGeneSegmentName != "No D")
            {
                start = pars.RD1 + sequences[pars.DGeneSegmentName].PRegionLength;
                end = sequences[pars.DGeneSegmentName].Pn.Seq.Length - pars.RD2 - sequences[pars.DGeneSegmentName].PRegionLength - 1;
                if (end >= start)
                {
                    seq.AddRange(Converter.ToPMFs(sequences[pars.DGeneSegmentName].Pn.Subsequence(start, end)));
                }
            }
            if (pars.DJN != null)
            {
                seq.AddRange(pars.DJN);
            }

            // A J named "No J" is left out entirely, so the sequence ends after DJN.
            if (pars.JGeneSegmentName != "No J")
            {
                start = pars.RJ + sequences[pars.JGeneSegmentName].PRegionLength;
                end = sequences[pars.JGeneSegmentName].Pn.Seq.Length - 1;
                seq.AddRange(Converter.ToPMFs(sequences[pars.JGeneSegmentName].Pn.Subsequence(start, end)));
            }

            return seq.ToArray();
        }
    }
}
