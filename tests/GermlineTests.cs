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
            var rp = new RearrangementParameters
            {
                VGeneSegmentName = "IGKV1-39*01", RV = 1,
                DGeneSegmentName = "NULL",
                JGeneSegmentName = "IGKJ2*01", RJ = 2,
                DJN = Converter.ToPMFs("AC".ToCharArray())
            };
            ARPPSummary summary = parseBack(ChainType.Kappa, rp, out string cdr3);

            Assert.Equal("IGKV1-39*01", summary.RearrangPars.VGeneSegmentName);
            Assert.Equal("No D", summary.RearrangPars.DGeneSegmentName);
            Assert.Equal("IGKJ2*01", summary.RearrangPars.JGeneSegmentName);
            Assert.Equal(new[] { 1, 2 }, new[] { summary.RearrangPars.RV, summary.RearrangPars.RJ });
            Assert.Equal(cdr3, summary.CDR3);
            Assert.Equal("F", summary.AAatTrp);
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
            int w = query.Length - (j.Pn.Seq.Length - j.Features[GeneFeatures.JInvStart]);
            cdr3 = query.Substring(cys + 3, w - cys - 3);

            var comparer = new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(0.01), new double[] { 2 }), new GapScores());
            var pc = new ParseController<byte>(query.Length, 0.01, 10, 10, 10, gslc, comparer);
            ParsedARFactors<byte, byte> parf = pc.Parse(Converter.ToPolynucleotideByte(new Polynucleotide<char>("q", query.ToCharArray())), chain);
            ARPPSummary summary = ARPPSummary.GetSummary(parf, 10);
            // The trims the parse reads off the alignments are those the prior is laid out on.
            Assert.True(prior.Probability(summary.RearrangPars) > 0);
            return summary;
        }
    }
}
