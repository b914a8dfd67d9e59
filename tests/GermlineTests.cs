/*
 * Builds human rearrangements from the germline libraries, parses them back and checks what the
 * summary recovers. It also checks how a byte library is built from hand-made segment records.
 * parseBack is shared by the kappa test. It makes the read with RecombinationMaker and finds the
 * CDR3 bounds from the V's Cys2Start and the J's JInvStart features. It then parses the read with
 * ParseController and summarises the result. The second test takes a separate route: ParseEngine
 * on a PMF query carrying one substitution.
 */
using System.Collections.Generic;
using ARPPLib;
using MMLib3;
using Xunit;

namespace Tests
{
    public class GermlineTests
    {
        [Fact]
        public void KappaRearrangementParsesBackToItsAlleles()
        {
            // A light chain has no D, so the D name is "NULL"; the two DJN bases "AC" are the only
            // non-templated bases between the trimmed V and J.
            var rp = new RearrangementParameters
            {
                VGeneSegmentName = "IGKV1-39*01", RV = 1,
                DGeneSegmentName = "NULL",
                JGeneSegmentName = "IGKJ2*01", RJ = 2,
                DJN = Converter.ToPMFs("AC".ToCharArray())
            };
            // parseBack also asserts that the recovered parameters have nonzero probability under
            // the uniform prior.
            ARPPSummary summary = parseBack(ChainType.Kappa, rp, out string cdr3);

            Assert.Equal("IGKV1-39*01", summary.RearrangPars.VGeneSegmentName);
            // The summary reports the missing D as "No D", not as the "NULL" given on input.
            Assert.Equal("No D", summary.RearrangPars.DGeneSegmentName);
            Assert.Equal("IGKJ2*01", summary.RearrangPars.JGeneSegmentName);
            Assert.Equal(new[] { 1, 2 }, new[] { summary.RearrangPars.RV, summary.RearrangPars.RJ });
            Assert.Equal(cdr3, summary.CDR3);
            // The expected residue at this J's W/F codon is F.
            Assert.Equal("F", summary.AAatTrp);
        }

        [Fact]
        public void AKappaQueryOfDistributionsSummarizesToAFullRow()
        {
            var gslc = new GeneSegmentLibraryCollection(ChainType.Kappa, Species.Homo_sapiens);
            var rp = new RearrangementParameters
            {
                VGeneSegmentName = "IGKV1-39*01", RV = 1, DGeneSegmentName = "NULL", JGeneSegmentName = "IGKJ2*01", RJ = 2,
                DJN = Converter.ToPMFs("AC".ToCharArray())
            };
            // The query is made as a char sequence so one base can be changed before it is
            // converted to PMFs.
            char[] query = new RecombinationMaker(gslc, GeneSegmentLibraryBuilder.ComputeUniformPrior(gslc.GeneSegmentLibraries)).MakeCharSequence(rp);
            // The replacement always differs from the base it replaces (A becomes G, anything else
            // becomes A), so the parse must count exactly one substitution.
            query[60] = query[60] == 'A' ? 'G' : 'A';
            var pe = new ParseEngine<double[]>(query.Length, gslc.GeneSegmentLibraries, ChainType.Kappa, 10, 10, 10, new PMFByteJCCompare(0.01, new GapScores()));
            ARPPSummary summary = ARPPSummary.GetSummary(pe.ProcessVDJ(Converter.ToPolynucleotidePMF(new Polynucleotide<char>("q", query)), ChainType.Kappa), 10);

            Assert.Equal("IGKV1-39*01", summary.RearrangPars.VGeneSegmentName);
            Assert.Equal(1, summary.Mutations.TotalSubstitutions);
            // The summary row has 30 tab-separated fields.
            Assert.Equal(30, summary.ToString().Split('\t').Length);
        }

        [Fact]
        public void ALibraryKeepsTheSegmentsAfterOneWithoutItsFeatureAndGivesJsPNucleotidesByTheirFivePrimeEnd()
        {
            string seq = "GCGCCGAATATTTTCAGCATTGGGGTCAAGG";
            // Every segment gets the same bases. Those with hasFeature get the given feature at
            // position 20, and all get level 0 and parent "NULL". five and three set the
            // completeness of the 5' and 3' ends.
            GeneSegmentLibrary<byte> make(SegmentType type, GeneFeatures feature, params (string name, bool five, bool three, bool hasFeature)[] segments)
            {
                var pc = new PolynucleotideCollection<char>();
                var info = new GeneSegmentInfo(new Dictionary<string, Dictionary<GeneFeatures, int>>(), new Dictionary<string, Dictionary<NucleicAcidEnd, bool>>(),
                    new Dictionary<string, int>(), new Dictionary<string, string>());
                foreach (var s in segments)
                {
                    pc.AddMember(new Polynucleotide<char>(s.name, seq.ToCharArray()));
                    info.FeaturesList.Add(s.name, s.hasFeature ? new Dictionary<GeneFeatures, int> { { feature, 20 } } : new Dictionary<GeneFeatures, int>());
                    info.CompletenessList.Add(s.name, new Dictionary<NucleicAcidEnd, bool> { { NucleicAcidEnd.FivePrimed, s.five }, { NucleicAcidEnd.ThreePrimed, s.three } });
                    info.LevelsList.Add(s.name, 0);
                    info.ParentList.Add(s.name, "NULL");
                }
                return GeneSegmentLibraryBuilder.MakeByteLibrary(pc, info, type);
            }

            var v = make(SegmentType.V, GeneFeatures.Cys2Start, ("IGHV1-1*01", true, true, false), ("IGHV1-2*01", true, true, true));
            // The V lacking Cys2Start is dropped, and the next segment is still kept.
            Assert.Equal(new[] { "IGHV1-2*01" }, v.GeneSegments.Keys);
            var j = make(SegmentType.J, GeneFeatures.JInvStart, ("IGHJ1*01", true, true, false), ("IGHJ2*01", true, false, true), ("IGHJ3*01", false, true, true));
            // IGHJ1 lacks JInvStart and is dropped; both the 3'-incomplete J2 and the
            // 5'-incomplete J3 stay.
            Assert.Equal(new[] { "IGHJ2*01", "IGHJ3*01" }, j.GeneSegments.Keys);
            // J2's complete 5' end gets 6 P nucleotides: the feature moves from 20 to 26 and the
            // sequence grows from 31 to 37 bases.
            Assert.Equal((6, 26, seq.Length + 6), (j.GetGeneSegment("IGHJ2*01").PRegionLength, j.GetGeneSegment("IGHJ2*01").Features[GeneFeatures.JInvStart], j.GetGeneSegment("IGHJ2*01").Pn.Seq.Length));
            // J3's 5' end is incomplete, so it gets no P region and keeps its feature at 20 and
            // its 31 bases.
            Assert.Equal((0, 20, seq.Length), (j.GetGeneSegment("IGHJ3*01").PRegionLength, j.GetGeneSegment("IGHJ3*01").Features[GeneFeatures.JInvStart], j.GetGeneSegment("IGHJ3*01").Pn.Seq.Length));
        }

        /// <summary>
        /// Makes the rearrangement from the human library, parses and summarises it; cdr3 is the
        /// stretch between the V's conserved cysteine codon and the J's W/F codon.
        /// </summary>
        private static ARPPSummary parseBack(ChainType chain, RearrangementParameters rp, out string cdr3)
        {
            var gslc = new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens);
            PMFOnRearrangementParameters prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(gslc.GeneSegmentLibraries);
            var maker = new RecombinationMaker(gslc, prior);
            string query = new string(maker.MakeCharSequence(rp));

            GeneSegment<byte> j = gslc.GeneSegmentLibraries[SegmentType.J].GetGeneSegment(rp.JGeneSegmentName);
            int cys = gslc.GeneSegmentLibraries[SegmentType.V].GetGeneSegment(rp.VGeneSegmentName).Features[GeneFeatures.Cys2Start];
            // w is the start of the J's W/F codon in query coordinates, counted back from the
            // query's end. This relies on the made read ending with the J's last base.
            int w = query.Length - (j.Pn.Seq.Length - j.Features[GeneFeatures.JInvStart]);
            // cys is used as a query index, which relies on the read starting at the V's first
            // base. The CDR3 starts just past the 3-base cysteine codon and ends before w.
            cdr3 = query.Substring(cys + 3, w - cys - 3);

            var comparer = new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(0.01), new double[] { 2 }), new GapScores());
            var pc = new ParseController<byte>(query.Length, 0.01, 10, 10, 10, gslc, comparer);
            ParsedARFactors<byte, byte> parf = pc.Parse(Converter.ToPolynucleotideByte(new Polynucleotide<char>("q", query.ToCharArray())), chain);
            // The 10 passed to GetSummary is the same value the other test passes.
            ARPPSummary summary = ARPPSummary.GetSummary(parf, 10);
            // The trims the parse reads off the alignments are those the prior is laid out on.
            Assert.True(prior.Probability(summary.RearrangPars) > 0);
            return summary;
        }
    }
}
