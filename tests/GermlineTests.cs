using System.Collections.Generic;
using ARPPLib;
using MMLib3;
using Xunit;

namespace Tests
{
    public class GermlineTests
    {
        /// <summary>
        /// Every species and chain the collection lists, from the embedded FASTA resources and
        /// annotation tables.
        /// </summary>
        public static IEnumerable<object[]> Listed()
        {
            foreach (Species s in new[] { Species.Homo_sapiens, Species.Macaca_mulatta, Species.Mus_musculus })
                foreach (ChainType c in new[] { ChainType.Heavy, ChainType.Kappa, ChainType.Lambda })
                    yield return new object[] { s, c };
            yield return new object[] { Species.Macaca_fascicularis, ChainType.Heavy };
        }

        [Theory]
        [MemberData(nameof(Listed))]
        public void EveryListedLibraryLoads(Species species, ChainType chain)
        {
            var gslc = new GeneSegmentLibraryCollection(chain, species);

            Assert.Equal(chain == ChainType.Heavy ? 3 : 2, gslc.GeneSegmentLibraries.Count);
            foreach (var gs in gslc.GeneSegmentLibraries[SegmentType.V].GeneSegments.Values)
                Assert.True(gs.Features[GeneFeatures.Cys2Start] < gs.Features[GeneFeatures.Last]);
            foreach (var gs in gslc.GeneSegmentLibraries[SegmentType.J].GeneSegments.Values)
                Assert.True(gs.Features[GeneFeatures.JInvStart] > gs.Features[GeneFeatures.First]);
        }

        [Fact]
        public void HeavyRearrangementParsesBackToItsAlleles()
        {
            var rp = new RearrangementParameters
            {
                VGeneSegmentName = "IGHV1-2*02", RV = 2,
                DGeneSegmentName = "IGHD6-13*01", RD1 = 2, RD2 = 3,
                JGeneSegmentName = "IGHJ4*02", RJ = 4,
                VDN = Converter.ToPMFs("CCTAC".ToCharArray()),
                DJN = Converter.ToPMFs("GGCT".ToCharArray())
            };
            ARPPSummary summary = parseBack(ChainType.Heavy, rp, out string cdr3);

            Assert.Equal("IGHV1-2*02", summary.RearrangPars.VGeneSegmentName);
            Assert.Equal("IGHD6-13*01", summary.RearrangPars.DGeneSegmentName);
            Assert.Equal("IGHJ4*02", summary.RearrangPars.JGeneSegmentName);
            Assert.Equal(new[] { 2, 2, 3, 4 }, new[] { summary.RearrangPars.RV, summary.RearrangPars.RD1, summary.RearrangPars.RD2, summary.RearrangPars.RJ });
            Assert.Equal(cdr3, summary.CDR3);
            Assert.Equal("C", summary.AAatCys1);
            Assert.Equal("C", summary.AAatCys2);
            Assert.Equal("W", summary.AAatTrp);
        }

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
