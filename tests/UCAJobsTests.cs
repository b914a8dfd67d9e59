/*
 * Builds clones with known answers and checks UCA inference, mutation tracing, CDR3 reparsing,
 * CDR3 kinship testing and amino-acid scoring against them. MadeClone makes an unmutated heavy or
 * kappa rearrangement from the human libraries, plus copies with substitutions at recorded sites.
 * PairedLineage is a class fixture: it aligns one heavy and one kappa clone with Clustal Omega,
 * runs UCAInferrer once, and writes the lineage files into folder "7" under a unique root.
 * UCAJobsTests reads those files, so the fixture must finish before any test runs. E3 and E4 each
 * rerun cdr3OfUCAs, which writes UCAsCDR3.txt and GeneUsage.txt into the root. Single-chain tests
 * write loose files in the root, outside the folders that cdr3OfUCAs scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using MMLib3;
using TBKMath;
using WinARPP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A clone made with RecombinationMaker from the human sample libraries: the unmutated
    /// rearrangement and copies of it, each with its own point substitutions in V.
    /// </summary>
    public class MadeClone
    {
        /// <summary>
        /// The unmutated rearrangement, which the inferred UCA must reproduce.
        /// </summary>
        public string Germline;
        /// <summary>
        /// Filled from Germline by the constructor's Cys2Start/JInvStart arithmetic.
        /// </summary>
        public string CDR3;
        public RearrangementParameters Pars;
        public PolynucleotideCollection<char> Members = new PolynucleotideCollection<char>();
        /// <summary>
        /// Member name → positions substituted in that copy; the tests use it as the expected
        /// mutation list.
        /// </summary>
        public Dictionary<string, int[]> Mutated = new Dictionary<string, int[]>();
        public GeneSegmentLibraryCollection Libraries;
        public PMFOnRearrangementParameters Prior;

        public MadeClone(ChainType chain, RearrangementParameters pars, int copies, params int[] sites)
        {
            Pars = pars;
            Libraries = new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens);
            // A uniform prior, so parse choice depends on the sequences alone.
            Prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(Libraries.GeneSegmentLibraries);
            Germline = new string(new RecombinationMaker(Libraries, Prior).MakeCharSequence(pars));
            GeneSegment<byte> j = Libraries.GeneSegmentLibraries[SegmentType.J].GetGeneSegment(pars.JGeneSegmentName);
            // V's Cys2Start offset, used directly as an offset into Germline.
            int cys = Libraries.GeneSegmentLibraries[SegmentType.V].GetGeneSegment(pars.VGeneSegmentName).Features[GeneFeatures.Cys2Start];
            // J keeps its 3' end, so JInvStart sits (J length − JInvStart) bases before the
            // germline's end.
            int w = Germline.Length - (j.Pn.Seq.Length - j.Features[GeneFeatures.JInvStart]);
            // The CDR3 runs from the base after the three-base cysteine codon up to, not
            // including, JInvStart.
            CDR3 = Germline.Substring(cys + 3, w - cys - 3);
            for (int k = 0; k < copies; k++)
            {
                char[] s = Germline.ToCharArray();
                // Copy k shifts every site by 7k, e.g. heavy sites 30, 120, 210 become 37, 127,
                // 217 in copy 1, so no site is mutated in two copies.
                int[] at = sites.Select(p => p + 7 * k).ToArray();
                foreach (int p in at)
                    s[p] = "AGCT"["GATC".IndexOf(s[p])];
                Members.AddMember(new Polynucleotide<char>("s" + k, s));
                Mutated.Add("s" + k, at);
            }
        }

        /// <summary>
        /// Sites 30, 120 and 210 and their shifts lie well before the junction.
        /// </summary>
        public static MadeClone Heavy(int copies)
        {
            return new MadeClone(ChainType.Heavy, new RearrangementParameters
            {
                VGeneSegmentName = "IGHV3-23*01", RV = 2, DGeneSegmentName = "IGHD3-22*01", RD1 = 2, RD2 = 3,
                JGeneSegmentName = "IGHJ4*02", RJ = 4,
                VDN = Converter.ToPMFs("GGTCA".ToCharArray()), DJN = Converter.ToPMFs("CCTA".ToCharArray())
            }, copies, 30, 120, 210);
        }

        public static MadeClone Kappa(int copies)
        {
            return new MadeClone(ChainType.Kappa, new RearrangementParameters
            {
                VGeneSegmentName = "IGKV3-20*01", RV = 1, DGeneSegmentName = "NULL",
                JGeneSegmentName = "IGKJ2*01", RJ = 2, DJN = Converter.ToPMFs("AC".ToCharArray())
            }, copies, 40, 150, 200);
        }

        public static RunInfo Run(ChainType chain)
        {
            // ProbMutation 0.02 sets the model distance in Inferrer; ExcThreshold is 10 here.
            return new RunInfo { Species = Species.Homo_sapiens, Chain = chain, ExcThreshold = 10, ProbMutation = 0.02, GapProbabilities = new GapProbabilities() };
        }

        /// <summary>As getUCA makes it: a Kimura model at the JC distance of the run's mutation probability.</summary>
        public static UCAInferrer Inferrer(RunInfo ri, PMFOnRearrangementParameters prior, PMFOnRearrangementParameters prior2, out double distance)
        {
            // The Jukes–Cantor distance for a 0.02 per-site substitution probability.
            distance = JCEvolutionModel.ProbabilityToDistance(ri.ProbMutation);
            return new UCAInferrer(ri, new KimuraEvolutionModel(distance, new double[] { 2.0 }), prior, prior2);
        }

        public static string Modal(Polynucleotide<double[]> p)
        {
            // The most probable base at each position.
            return new string(Converter.GetModalPolynucleotideChar(p).Seq);
        }
    }

    /// <summary>
    /// E1 for both chains, as a whole-partition run does it for one lineage: the heavy and kappa
    /// members aligned with Clustal, the UCA inferred through dnaml, and getUCA's files written in
    /// the lineage's folder, which E2, E3 and E5 then read.
    /// </summary>
    public class PairedLineage : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named root per fixture, so runs do not meet each other's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ucajobs-" + Guid.NewGuid().ToString("N"));
        public readonly string Folder;
        /// <summary>
        /// Four copies each, named s0 to s3 in both chains, so heavy and light members pair by
        /// name.
        /// </summary>
        public readonly MadeClone H = MadeClone.Heavy(4), L = MadeClone.Kappa(4);

        public PairedLineage()
        {
            // The folder name "7" becomes the prefix of the UCA name cdr3OfUCAs reads,
            // "7UCA_CDR3".
            Folder = Directory.CreateDirectory(Path.Combine(Root, "7")).FullName;
            // The run's chain is Kappa, so the ri.Chain writes below produce the light-chain
            // files; heavy is asked for by name.
            RunInfo ri = MadeClone.Run(ChainType.Kappa);
            UCAInferrer uca = MadeClone.Inferrer(ri, H.Prior, L.Prior, out double d);
            // Each chain's members are aligned separately before one joint inference.
            uca.Process(ClustalWrapper.RunClustalOmega(H.Members), ClustalWrapper.RunClustalOmega(L.Members), d, ri.FlattenedLibraries, true);
            uca.WritePosteriorSequences(file("IntermediateHCSequences.fasta"), ChainType.Heavy);
            uca.WritePosteriorPMFs(file("PosteriorHCPMFs.txt"), ChainType.Heavy);
            uca.WritePosteriorSequences(file("IntermediateLCSequences.fasta"), ri.Chain);
            uca.WritePosteriorPMFs(file("PosteriorLCPMFs.txt"), ri.Chain);
            uca.WriteParameters(file("RearrangementParameters.txt"));
            uca.WriteTree(file("phylogram.outtree"));
        }

        public string file(string name)
        {
            return Path.Combine(Folder, name);
        }

        public void Dispose()
        {
            // Deletes the lineage folder and the loose files and summaries tests add under Root.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit builds one PairedLineage for all tests here and disposes it after the last one.
    /// </summary>
    public class UCAJobsTests : IClassFixture<PairedLineage>
    {
        private readonly PairedLineage lineage;

        public UCAJobsTests(PairedLineage lineage)
        {
            this.lineage = lineage;
        }

        [Fact]
        public void E1_BothChainsGiveEachChainsRearrangementAsItsUCAOnOneTree()
        {
            PolynucleotideCollection<char> hSeqs = Reader.ReadFasta(lineage.file("IntermediateHCSequences.fasta"));
            PolynucleotideCollection<char> lSeqs = Reader.ReadFasta(lineage.file("IntermediateLCSequences.fasta"));
            // Each site is mutated in only one copy, so the majority at every site is germline and
            // the UCA should equal it exactly.
            Assert.Equal(lineage.H.Germline, new string(hSeqs["UCA"].Seq));
            Assert.Equal(lineage.L.Germline, new string(lSeqs["UCA"].Seq));

            // The tree names every node whose sequence the two files hold; it reads back to the
            // descriptor it was written from, rooted at the UCA with the members as its tips.
            string newick = File.ReadAllText(lineage.file("phylogram.outtree")).Trim();
            Tree<string> tree = new TreeBuilder<string>().BuildTree(newick);
            var nodes = new List<string>();
            collect(tree, nodes);
            Assert.Equal("UCA", tree.Name);
            Assert.Null(tree.Parent);
            // Both sequence files and the tree hold the same node names, checked as sorted lists.
            Assert.Equal(hSeqs.GetNames().OrderBy(n => n), nodes.OrderBy(n => n));
            Assert.Equal(lSeqs.GetNames().OrderBy(n => n), nodes.OrderBy(n => n));
            // Writing the parsed tree again must give the file's text back.
            Assert.Equal(newick, tree.GetDescriptor());
            var tips = new List<Tree<string>>();
            Tree<string>.GetTips(tree, tips);
            // The tips are exactly the four members; intermediates and the UCA are inner nodes.
            Assert.Equal(lineage.H.Members.GetNames().OrderBy(n => n), tips.Select(t => t.Name).OrderBy(n => n));

            // The parameters file holds the light chain's parses, best first.
            Table pars = new Table(lineage.file("RearrangementParameters.txt"));
            // The header row starts with Likelihood; row 1 is the best parse, with V, D and J in
            // columns 1 to 3.
            Assert.Equal("Likelihood", pars.Data[0, 0]);
            Assert.Equal(new[] { "IGKV3-20*01", "No D", "IGKJ2*01" }, new[] { pars.Data[1, 1], pars.Data[1, 2], pars.Data[1, 3] });
        }

        /// <summary>
        /// Depth-first walk that also checks each child's Parent points back to the node that holds
        /// it.
        /// </summary>
        private static void collect(Tree<string> tree, List<string> names)
        {
            names.Add(tree.Name);
            foreach (Tree<string> child in tree.Children)
            {
                Assert.Same(tree, child.Parent);
                collect(child, names);
            }
        }

        [Fact]
        public void E1_OneChainGivesTheRearrangementAndEachMembersMutationFrequency()
        {
            MadeClone clone = MadeClone.Heavy(3);
            RunInfo ri = MadeClone.Run(ChainType.Heavy);
            UCAInferrer uca = MadeClone.Inferrer(ri, clone.Prior, null, out double d);
            // Single-chain Process, with no second prior and the three copies aligned by Clustal
            // Omega.
            uca.Process(ClustalWrapper.RunClustalOmega(clone.Members), d, ri.FlattenedLibraries, true);

            // The root of the tree is the one node with no parent.
            Polynucleotide<double[]> root = uca.HNodePosteriors.First(kv => kv.Key.Parent == null).Value;
            Assert.Equal(clone.Germline, MadeClone.Modal(root));
            Assert.True(uca.MDL > 0 && !double.IsInfinity(uca.MDL));
            foreach (var kv in uca.GetMutationFrequencies(uca.HNodePosteriors))
                Assert.Equal(3.0 / clone.Germline.Length, kv.Value, 3);

            // Written under Root, not in a folder, so cdr3OfUCAs does not pick it up.
            string pmfs = Path.Combine(lineage.Root, "PosteriorPMFs.txt");
            uca.WritePosteriorPMFs(pmfs, ri.Chain);
            PolynucleotideCollection<double[]> read = Reader.ReadNTPMF(pmfs);
            // The UCA is read as the first record, as cdr3OfUCAs also assumes.
            Assert.Equal(clone.Germline, MadeClone.Modal(read[read.GetNames()[0]]));
            Assert.Equal(uca.HNodePosteriors.Count, read.Count);
        }

        [Fact]
        public void E1_OneSequenceGivesAPalmTreeRootedAtTheUCAItsMutationsAreTracedOn()
        {
            MadeClone clone = MadeClone.Heavy(1);
            RunInfo ri = MadeClone.Run(ChainType.Heavy);
            UCAInferrer uca = MadeClone.Inferrer(ri, clone.Prior, null, out double d);
            // One member needs no alignment, so the raw sequence goes straight in.
            uca.Process(clone.Members, d, ri.FlattenedLibraries, true);
            string tree = Path.Combine(lineage.Root, "single.outtree"), seqs = Path.Combine(lineage.Root, "single.fasta");
            uca.WriteTree(tree);
            uca.WritePosteriorSequences(seqs, ri.Chain);

            Dictionary<string, MutationList> mutations = treeMutations(File.ReadAllText(tree).Trim(), Reader.ReadFasta(seqs));
            // With one tip hanging from the UCA, all three substitutions fall on its branch at
            // their made positions.
            Assert.Equal(clone.Mutated["s0"], mutations["s0"].Mutations.Select(m => m.Position));
        }

        /// <summary>As getTreeMutations does it: the tree decorated with the node sequences.</summary>
        private static Dictionary<string, MutationList> treeMutations(string newick, PolynucleotideCollection<char> pCol)
        {
            Tree<Polynucleotide<byte>> tree = new TreeBuilder<Polynucleotide<byte>>().BuildTree(newick);
            var dict = new Dictionary<string, Polynucleotide<byte>>();
            // Node sequences are converted to byte form and keyed by name, so Decorate can attach
            // them to tree nodes of the same name.
            foreach (Polynucleotide<byte> pb in Converter.ToPolynucleotideByteCollection(pCol))
                dict.Add(pb.Name, pb);
            Tree<Polynucleotide<byte>>.Decorate(tree, dict);
            var mutDict = new Dictionary<string, MutationList>();
            // Fills a mutation list per node from comparing its sequence with its parent's.
            MutationFinder.GetMutations(tree, mutDict);
            return mutDict;
        }

        [Fact]
        public void E2_EachMembersSubstitutionsAreFoundOnceOnItsBranchAndSurviveTheMutationFile()
        {
            string newick = PhylipWrapper.CleanNewick(File.ReadAllText(lineage.file("phylogram.outtree")));
            foreach (var chain in new[] { "H", "L" })
            {
                MadeClone clone = chain == "H" ? lineage.H : lineage.L;
                // The chain letter selects IntermediateHCSequences.fasta or
                // IntermediateLCSequences.fasta.
                Dictionary<string, MutationList> mutList = treeMutations(newick, Reader.ReadFasta(lineage.file("Intermediate" + chain + "CSequences.fasta")));
                foreach (var kv in mutList)
                {
                    // Nodes not in Mutated (the UCA and any intermediates) must have no
                    // substitutions.
                    int[] expected = clone.Mutated.ContainsKey(kv.Key) ? clone.Mutated[kv.Key] : new int[0];
                    Assert.Equal(expected, kv.Value.Mutations.Select(m => m.Position).OrderBy(p => p));
                    // AllMutationsSummary.txt writes these totals as they come.
                    Assert.Equal(expected.Length, kv.Value.TotalSubstitutions);
                    Assert.Equal(clone.Germline.Length, kv.Value.TotalBases);
                }

                // HMutations.txt / LMutations.txt, read back as the reversion job reads them.
                string text = string.Concat(mutList.Select(kv => ARPPUtilities.ToString(kv.Key, kv.Value)));
                Dictionary<string, MutationList> back = MutationList.FromStringToDictionary(text);
                Mutation first = mutList["s0"].Mutations[0], again = back["s0"].Mutations[0];
                // A substitution's detail: the parent's base, the member's, the codon and their residues.
                int p = first.Position, codon = p / 3 * 3;
                string s0 = new string(clone.Members["s0"].Seq);
                Assert.Equal(string.Join("\t", clone.Germline[p], s0[p], p / 3, Translator.Translate(clone.Germline.Substring(codon, 3)),
                    Translator.Translate(s0.Substring(codon, 3))), first.Detail);
                // Type, position and detail survive the round trip unchanged.
                Assert.Equal(new object[] { first.Type, first.Position, first.Detail }, new object[] { again.Type, again.Position, again.Detail });
            }
        }

        /// <summary>
        /// Clustal gaps: a run beside a column gapped in both sequences, or one at the end, is one
        /// mutation of its own length.
        /// </summary>
        [Fact]
        public void E2_GapRunsBesideDoubleGapsAndAtTheEndAreFoundWhole()
        {
            string fasta = Path.Combine(lineage.Root, "gapped.fasta");
            // Columns from 0. s0 has A where the UCA has a gap at 4, column 5 is gapped in both,
            // and 10–11 are gapped at the end. s1 gaps 2–3, next to the double gap at 4–5.
            File.WriteAllText(fasta, ">UCA\nACGT--ACGTAC\n>s0\nACGTA-ACGT--\n>s1\nAC----ACGTAC\n");
            Dictionary<string, MutationList> mutList = treeMutations("(s0:0.1,s1:0.1)UCA;", Reader.ReadFasta(fasta));
            // The insertion at 4 has length 1 and base A; the two end gaps form one deletion of
            // length 2 at 10.
            Assert.Equal(new[] { "Insertion\t4\t1\tA", "Deletion\t10\t2" }, mutList["s0"].Mutations.Select(m => m.ToString()));
            Assert.Equal(new[] { "Deletion\t2\t2" }, mutList["s1"].Mutations.Select(m => m.ToString()));
            Assert.Equal(new[] { 1, 2 }, new[] { mutList["s0"].NucleotidesInserted, mutList["s0"].NucleotidesDeleted });
        }

        /// <summary>testCDR3Method for the clone folders under root: UCAsCDR3.txt and GeneUsage.txt.</summary>
        private static void cdr3OfUCAs(string root)
        {
            // Heavy run settings give the probability, gap model and thresholds for reparsing.
            RunInfo ri = MadeClone.Run(ChainType.Heavy);
            var gapScores = new GapScores(ri.GapProbabilities);
            var libraries = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens).GeneSegmentLibraries;
            var all = new PolynucleotideCollection<double[]>();
            var geneUsage = new System.Text.StringBuilder();
            // Every subdirectory must hold PosteriorHCPMFs.txt; files in root itself are not
            // visited.
            foreach (DirectoryInfo sub in new DirectoryInfo(root).GetDirectories())
            {
                PolynucleotideCollection<double[]> posteriors = Reader.ReadNTPMF(Path.Combine(sub.FullName, "PosteriorHCPMFs.txt"));
                Polynucleotide<double[]> uca = posteriors[posteriors.GetNames()[0]];
                // The engine is sized to the longest posterior and uses ExcThreshold for all three
                // segments.
                var pe = new ParseEngine<double[]>(posteriors.MaxLength, libraries, ChainType.Heavy, ri.ExcThreshold, ri.ExcThreshold, ri.ExcThreshold, new PMFByteJCCompare(ri.ProbMutation, gapScores));
                ParsedARFactors<double[], byte> arFactor = pe.ProcessVDJ(uca, ri.Chain);
                ARPPSummary ar = ARPPSummary.GetSummary(arFactor, ri.ExcThreshold, false);
                // Folder name plus "UCA_CDR3", e.g. "7UCA_CDR3" for the fixture's lineage.
                ar.QueryName = sub.Name + "UCA_CDR3";
                // Written in the marginals line format that ReadMarginalsFromString reads back.
                geneUsage.Append(ar.QueryName + "\t" + ClanHelper<byte, byte>.WriteGeneUseageInfo(ar.GeneSegmentMarginals) + "\n");
                all.AddMember(new Polynucleotide<double[]>(ar.QueryName, arFactor.CDR3));
            }
            Writer.WriteNTPMF(Path.Combine(root, "UCAsCDR3.txt"), all);
            File.WriteAllText(Path.Combine(root, "GeneUsage.txt"), geneUsage.ToString());
        }

        [Fact]
        public void E3_TheHeavyUCAReparsesToItsCDR3AndGenes()
        {
            // Rewritten on each call from the same fixture files, so E3 and E4 can run in either
            // order.
            cdr3OfUCAs(lineage.Root);

            PolynucleotideCollection<double[]> cdr3s = Reader.ReadNTPMF(Path.Combine(lineage.Root, "UCAsCDR3.txt"));
            Assert.Equal(lineage.H.CDR3, MadeClone.Modal(cdr3s["7UCA_CDR3"]));
            ParsedARMarginals genes = ClanHelper<byte, byte>.ReadMarginalsFromString(File.ReadAllText(Path.Combine(lineage.Root, "GeneUsage.txt")))["7UCA_CDR3"];
            // Marginals are keyed by gene without allele, here IGHV3-23 and IGHJ4, each near 1.
            Assert.Equal(1.0, genes.VMarginals["IGHV3-23"], 6);
            Assert.Equal(1.0, genes.JMarginals["IGHJ4"], 6);
        }

        [Fact]
        public void E4_ASequenceWithTheUCAsCDR3BarOneBaseMayDescendFromItAnUnrelatedOneMayNot()
        {
            cdr3OfUCAs(lineage.Root);
            string cdr3 = lineage.H.CDR3;
            // One base changed: base 4 becomes G if it was A, otherwise A.
            string kin = cdr3.Substring(0, 4) + (cdr3[4] == 'A' ? 'G' : 'A') + cdr3.Substring(5);
            // Base i is "ACGT"[(7i + 3) mod 4], giving T, G, C, A repeating, the same length as
            // the CDR3.
            string stranger = new string(cdr3.Select((c, i) => "ACGT"[(i * 7 + 3) % 4]).ToArray());
            string summaries = Path.Combine(lineage.Root, "RearrangementSummaries.txt");
            // "other genes" keeps the CDR3 but uses IGHV1-2; "shorter" drops the first base.
            File.WriteAllLines(summaries, new[]
            {
                "READID\tVGene\tJGene\tCDR3\t#VHBases\t#VHSubstitutions",
                "kin\tIGHV3-23*01\tIGHJ4*02\t" + kin + "\t290\t5",
                "stranger\tIGHV3-23*01\tIGHJ4*02\t" + stranger + "\t290\t5",
                "other genes\tIGHV1-2*02\tIGHJ4*02\t" + cdr3 + "\t290\t5",
                "shorter\tIGHV3-23*01\tIGHJ4*02\t" + cdr3.Substring(1) + "\t290\t5"
            });

            PolynucleotideCollection<double[]> cdr3List = Reader.ReadNTPMF(Path.Combine(lineage.Root, "UCAsCDR3.txt"));
            Dictionary<string, ParsedARMarginals> marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(File.ReadAllText(Path.Combine(lineage.Root, "GeneUsage.txt")));
            var found = new List<string>();
            var p = new Dictionary<string, double[]>();
            foreach (CloneSequenceInfo csi in ClonotypeAssigner.ReadCloneSequenceInfo(summaries))
            {
                // The read's CDR3 is turned into integer base codes for the test statistic.
                int[] hint = Converter.ToChars(csi.CDR3.Seq).Select(c => Converter.ToInt(c)).ToArray();
                foreach (Polynucleotide<double[]> item in cdr3List)
                {
                    // The product of the UCA's marginal weights for the read's V and J; a gene the
                    // UCA lacks gives 0.
                    double joint = (marginals[item.Name].VMarginals.TryGetValue(csi.VGene, out double v) ? v : 0)
                        * (marginals[item.Name].JMarginals.TryGetValue(csi.JGene, out double j) ? j : 0);
                    p[csi.CDR3.Name] = CDR3Tester.pStastistic(item.Seq, hint, csi.Mu);
                    // NaN fails the < comparison, so "shorter" cannot be found; "other genes"
                    // fails the gene weight and "stranger" fails the p-value.
                    if (p[csi.CDR3.Name].Last() < 0.2 && joint > .01)
                        found.Add(csi.CDR3.Name);
                }
            }
            Assert.Equal(new[] { "kin" }, found);
            // The more a CDR3 differs from the UCA's the larger its p-value; its Hamming statistic
            // is 0 when it is the UCA's, and a CDR3 of another length has none.
            Assert.True(p["other genes"].Last() < p["kin"].Last() && p["kin"].Last() < p["stranger"].Last());
            // Index 0 is the Hamming statistic, 0 for a CDR3 identical to the UCA's.
            Assert.Equal(0, p["other genes"][0], 9);
            Assert.True(double.IsNaN(Assert.Single(p["shorter"])));
        }

        [Fact]
        public void E5_TheLightUCAsProteinIsTheMostProbable()
        {
            var glc = new GeneSegmentLibraryCollection(ChainType.Kappa, Species.Homo_sapiens);
            var table = new Table(lineage.file("RearrangementParameters.txt"));
            // Reads the parse rows with their likelihoods into a ScoreKeeper whose top item is the
            // best parse.
            ScoreKeeper<RearrangementParameters> pars = RearrangementParameters.FromTable(table);
            PMFOnRearrangementParameters prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(glc.GeneSegmentLibraries);
            var scorer = new AminoAcidScorer(glc, prior);

            // Scores are keyed by protein sequence; the next assertions expect the light
            // germline's translation first and a total of 1.
            Dictionary<string, double> scores = scorer.GetAminoAcidScores(pars);

            Assert.Equal(Translator.Translate(lineage.L.Germline), scores.OrderByDescending(kv => kv.Value).First().Key);
            Assert.Equal(1.0, scores.Values.Sum(), 9);
            // The best parse reads back as it was written, without VDN, and remade without D it is
            // the light chain's rearrangement.
            Assert.Equal(double.Parse(table.Data[1, 0]), pars.TopScore);
            // Writing the top parse gives row 1 back without its likelihood column.
            Assert.Equal(string.Join("\t", table.Row(1).Skip(1)), RearrangementParameters.Write(pars.TopItem));
            Assert.Equal(0, pars.TopItem.nVDN);
            // Remade with the kappa libraries and uniform prior, the top parse rebuilds the light
            // germline.
            Assert.Equal(lineage.L.Germline, new string(new RecombinationMaker(glc, prior).MakeCharSequence(pars.TopItem)));
        }
    }
}
