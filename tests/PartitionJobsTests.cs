/*
 * Runs the partition and clustering jobs through the library classes their handlers call, on FASTA
 * and gene-marginal text the tests write. Each test gets a fresh temporary root, made per instance
 * and deleted in Dispose, with a run folder under it. A PartitionBundle list file names the
 * sequence, prior and posterior files. KinshipInferrer then groups reads into a prepartition by
 * shared V and J genes and splits each block into clones. Other tests chain CDR3 comparison into
 * metaclan sharing and an ROC curve, and cluster quasialleles into balls. Germline libraries are
 * built once per chain in a locked static cache that the static sequences below also draw on.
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
    /// Group F, partitions and clustering: each job through the classes its handler calls, on
    /// files the test writes. The handlers write their files as folder + "\\name", which on Linux
    /// is a file named "run\name" beside the run folder, so everything lives under one root.
    /// </summary>
    public class PartitionJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root and no files
        /// are shared between tests.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly string dir;

        public PartitionJobsTests()
        {
            // Files written as dir + "\\name" land beside this folder rather than in it on Linux,
            // but still under root.
            dir = Directory.CreateDirectory(Path.Combine(root, "run")).FullName;
        }

        public void Dispose()
        {
            // The recursive delete of root removes the run folder and any "run\name" files written
            // beside it.
            Directory.Delete(root, true);
        }

        string write(string name, string text)
        {
            // Returns the full path because the bundle list and the readers take paths, not names.
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Static, so a chain's library is built at most once for every test in the class,
        /// including the static sequence fields below.
        /// </summary>
        static readonly Dictionary<ChainType, GeneSegmentLibraryCollection> germlines = new Dictionary<ChainType, GeneSegmentLibraryCollection>();

        /// <summary>A germline segment of the human libraries as text.</summary>
        static string germline(ChainType chain, SegmentType segment, string name)
        {
            // The lock keeps the check and the add together, so two callers cannot both build and
            // add the same chain's library.
            lock (germlines)
            {
                if (!germlines.ContainsKey(chain))
                    germlines.Add(chain, new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens, false));
                // Segments are stored as byte codes; Converter.ToChars turns them back into bases.
                return new string(Converter.ToChars(germlines[chain].GeneSegmentLibraries[segment].GetGeneSegment(name).Pn.Seq));
            }
        }

        /// <summary>Substitutes the base at each given position by the next base of ACGT.</summary>
        static string mutate(string seq, params int[] positions)
        {
            char[] c = seq.ToCharArray();
            foreach (int i in positions)
                c[i] = "ACGT"["ACGT".IndexOf(c[i]) + 1 & 3];
            return new string(c);
        }

        static string fasta(params (string name, string seq)[] seqs)
        {
            // Each record is a ">" header line and a one-line sequence, both ending in "\n".
            return string.Concat(seqs.Select(s => ">" + s.name + "\n" + s.seq + "\n"));
        }

        /// <summary>The run settings the window gives by default.</summary>
        static RunInfo runInfo(ChainType chain)
        {
            return new RunInfo() { Species = Species.Homo_sapiens, Chain = chain, ProbMutation = 0.05, ExcThreshold = 4.6, GapProbabilities = new GapProbabilities() };
        }

        /// <summary>The names in each block, each block as a sorted, comma-joined string, sorted.</summary>
        static string[] blocks(IEnumerable<HashSet<string>> sets)
        {
            // Canonical form for order-free comparison, e.g. blocks {B,A} and {C} become ["A,B",
            // "C"].
            return sets.Select(b => string.Join(",", b.OrderBy(n => n))).OrderBy(b => b).ToArray();
        }

        /// <summary>The list file PartitionBundle reads: FASTA, prior and posterior of heavy, kappa and lambda.</summary>
        string bundle(string heavy, string kappa, string heavyPosterior, string kappaPosterior)
        {
            // Nine CRLF-joined lines: the heavy, kappa and lambda FASTA files, then the three
            // priors, then the three posteriors. Lambda is NULL throughout, and the kappa prior
            // line is left empty.
            return write("bundle.txt", string.Join("\r\n", heavy, kappa, "NULL", "FLAT", "", "FLAT", heavyPosterior, kappaPosterior, "NULL"));
        }

        // Heavy chains: A1 and A2 are one clone (two substitutions apart); B has the same V and J
        // genes but another junction; C another V gene.
        static readonly string vh = germline(ChainType.Heavy, SegmentType.V, "IGHV1-2*01");
        /// <summary>
        /// All heavy sequences share this J, so V and the junction are all that tell them apart.
        /// </summary>
        static readonly string jh = germline(ChainType.Heavy, SegmentType.J, "IGHJ4*02");
        /// <summary>
        /// The junction is 21 bases, which B's 19 and C's 15 differ from.
        /// </summary>
        static readonly string a1 = vh + "GGGTATAGCAGCAGCTGGTAC" + jh;
        /// <summary>
        /// Positions 40 and 150 lie before the junction, so A2 keeps A1's length and junction.
        /// </summary>
        static readonly string a2 = mutate(a1, 40, 150);
        static readonly string b = vh + "CCCCGATTACGGTGACTCC" + jh;
        /// <summary>
        /// C joins another V to a 15-base junction, so gene keys alone keep it apart from the
        /// others.
        /// </summary>
        static readonly string c = germline(ChainType.Heavy, SegmentType.V, "IGHV3-23*01") + "AAAGGCGGGAGCTAC" + jh;

        /// <summary>
        /// Marginals line format: tab, V genes as "name,probability;", a "|", then J genes. The two
        /// IGHV1-2 alleles fold into one gene.
        /// </summary>
        const string heavyGenes = "\tIGHV1-2*01,0.9;IGHV1-2*02,0.1;|IGHJ4*02,1;\n";

        [Fact]
        public void F1_SingleChainPartitionJoinsTheCloneMatesOfABlockOnly()
        {
            string h = write("H.fasta", fasta(("A1", a1), ("A2", a2), ("B", b), ("C", c)));
            string post = write("Hgenes.txt", "A1" + heavyGenes + "A2" + heavyGenes + "B" + heavyGenes + "C\tIGHV3-23*01,1;|IGHJ4*02,1;\n");
            var pb = new PartitionBundle(Species.Homo_sapiens);
            // With kappa given as NULL, only heavy chains are read, which is why the clone type is
            // single chain.
            pb.ReadPartitionBundle(bundle(h, "NULL", post, "NULL"));
            Assert.Equal(CloneType.SingleChain, pb.CloneType);
            Assert.Equal(ChainType.Heavy, pb.ChainType);

            var ki = new KinshipInferrer(runInfo(ChainType.Heavy), true, true);
            // A1, A2 and B share IGHV1-2 and IGHJ4, so they form one block; C has IGHV3-23 and
            // stands alone.
            Semipartition<string> prepartition = ki.GetPrepartition(pb.RPPosterior);
            Assert.Equal(new[] { "A1,A2,B", "C" }, blocks(prepartition));
            // Only the three-read block is scored; B's junction separates it from the A1/A2 clone.
            Semipartition<string> sp = ki.PartitionSemipartition(prepartition, pb.Polynucleotides, pb.RPPrior, Path.Combine(dir, "FinalPartition.txt"));

            Assert.Equal(new[] { "A1,A2", "B", "C" }, blocks(sp));
            // The first part of the decomposition of this result holds no blocks.
            Assert.Equal(0, sp.Decompose().Item1.NumberOfBlocks);
            // The handler-style "\\failed.txt" path puts the file beside the run folder, and the
            // test expects it to be empty.
            Assert.Equal("", File.ReadAllText(dir + "\\failed.txt"));

            // Without Clustal (the window's default) a block of unequal lengths has no
            // description length, so B, two bases shorter than A1 and A2, is not joined to them.
            ki = new KinshipInferrer(runInfo(ChainType.Heavy), false, true);
            Assert.Equal(new[] { "A1,A2", "B", "C" }, blocks(ki.PartitionSemipartition(prepartition, pb.Polynucleotides, pb.RPPrior, Path.Combine(dir, "FinalPartition.txt"))));
        }

        [Fact]
        public void F1_PairedPartitionScoresHeavyAndLightChainsTogether()
        {
            string vk = germline(ChainType.Kappa, SegmentType.V, "IGKV1-39*01");
            string jk = germline(ChainType.Kappa, SegmentType.J, "IGKJ1*01");
            // The kappa junction is just "CC" between germline V and J, the same for all three
            // reads before mutation.
            string k = vk + "CC" + jk;
            string h = write("H.fasta", fasta(("A1", a1), ("A2", a2), ("B", b)));
            // The light chains of A2 and B each carry one substitution, at 30 and 60, so light
            // chains alone cannot separate B.
            string l = write("K.fasta", fasta(("A1", k), ("A2", mutate(k, 30)), ("B", mutate(k, 60))));
            string hPost = write("Hgenes.txt", "A1" + heavyGenes + "A2" + heavyGenes + "B" + heavyGenes);
            string kGenes = "\tIGKV1-39*01,1;|IGKJ1*01,1;\n";
            string kPost = write("Kgenes.txt", "A1" + kGenes + "A2" + kGenes + "B" + kGenes);
            var pb = new PartitionBundle(Species.Homo_sapiens);
            pb.ReadPartitionBundle(bundle(h, l, hPost, kPost));
            Assert.Equal(CloneType.BothChains, pb.CloneType);

            var ki = new KinshipInferrer(runInfo(ChainType.Heavy), true, true);
            // The bundle read no lambda file. All three reads share heavy and kappa genes, so they
            // form one block.
            Semipartition<string> prepartition = ki.GetPrepartition(pb.HeavyRPPosterior, pb.KappaRPPosterior, pb.LambdaRPPosterior);
            Assert.Equal(new[] { "A1,A2,B" }, blocks(prepartition));
            // Heavy and kappa are scored together; B still splits off because its heavy junction
            // differs, even though its kappa differs by one base.
            Semipartition<string> sp = ki.PartitionSemipartition(prepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, Path.Combine(dir, "FinalPartition.txt"));

            Assert.Equal(new[] { "A1,A2", "B" }, blocks(sp));
        }

        [Fact]
        public void F1_ABundleOfKappaAndLambdaWithoutHeavyOrOfNothingIsRefused()
        {
            string k = write("K.fasta", fasta(("A", "ACGT")));
            string l = write("L.fasta", fasta(("B", "ACGT")));
            var pb = new PartitionBundle(Species.Homo_sapiens);
            // Heavy is NULL while kappa and lambda are given, and this list is refused with an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => pb.ReadPartitionBundle(write("kl.txt", string.Join("\n", "NULL", k, l, "", "FLAT", "FLAT", "NULL", "NULL", "NULL"))));
            // Nine NULL lines read no sequences at all.
            var ex = Assert.Throws<ArgumentException>(() => new PartitionBundle(Species.Homo_sapiens).ReadPartitionBundle(write("none.txt", string.Join("\n", Enumerable.Repeat("NULL", 9)))));
            Assert.Equal("No polynucleotides were read.", ex.Message);
            // A list path that does not exist surfaces as FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => pb.ReadPartitionBundle(Path.Combine(dir, "absent.txt")));
        }

        [Fact]
        public void F1_PrepartitionFoldsAllelesKeysEveryGenePairAndDropsNestedBlocks()
        {
            var marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(
                "X\tIGHV1-2*01,0.6;IGHV1-2*02,0.4;|IGHJ4*02,1;\n" +
                "Y\tIGHV1-2*01,0.5;IGHV3-23*01,0.5;|IGHJ4*02,1;\n" +
                "Z\tIGHV3-23*01,1;|IGHJ4*02,1;\n" +
                "U\tIGHV4-34*01,0.5;IGHV1-2*01,0.5;|IGHJ4*02,1;\n");
            var ki = new KinshipInferrer(runInfo(ChainType.Heavy), false, true);
            // Worked through: X's alleles fold to IGHV1-2. Y is keyed under both IGHV1-2 and
            // IGHV3-23. U is keyed under IGHV4-34 and IGHV1-2. This gives IGHV1-2 → {U,X,Y},
            // IGHV3-23 → {Y,Z} and IGHV4-34 → {U}. {U} lies inside {U,X,Y} and is dropped.
            Assert.Equal(new[] { "U,X,Y", "Y,Z" }, blocks(ki.GetPrepartition(marginals)));

            // Paired keys add the light genes, kappa before lambda; a read without light genes is in no block.
            var light = ClanHelper<byte, byte>.ReadMarginalsFromString("X\tIGKV1-39*01,1;|IGKJ1*01,1;\nY\tIGKV1-39*02,1;|IGKJ1*01,1;\n");
            var lambda = ClanHelper<byte, byte>.ReadMarginalsFromString("X\tIGLV2-14*01,1;|IGLJ1*01,1;\nZ\tIGLV2-14*01,1;|IGLJ1*01,1;\n");
            // X and Y meet under IGHV1-2 with kappa IGKV1-39 once their alleles fold. Z has only
            // lambda, so it shares no key with Y. U has no light genes.
            Assert.Equal(new[] { "X,Y", "Z" }, blocks(ki.GetPrepartition(marginals, light, lambda)));
        }

        [Fact]
        public void F1_APairedRunOfHeavyAndLambdaChainsNeedsNoKappaFiles()
        {
            var ki = new KinshipInferrer(runInfo(ChainType.Heavy), false, true);
            var heavy = ClanHelper<byte, byte>.ReadMarginalsFromString("X\tIGHV1-2*01,1;|IGHJ4*02,1;\nZ\tIGHV3-23*01,1;|IGHJ4*02,1;\n");
            var lambda = ClanHelper<byte, byte>.ReadMarginalsFromString("X\tIGLV2-14*01,1;|IGLJ1*01,1;\nZ\tIGLV2-14*01,1;|IGLJ1*01,1;\n");
            // Kappa is passed as null; X and Z differ in heavy V, so they start as separate
            // blocks.
            Semipartition<string> prepartition = ki.GetPrepartition(heavy, null, lambda);
            Assert.Equal(new[] { "X", "Z" }, blocks(prepartition));

            var h = new PolynucleotideCollection<char>();
            var l = new PolynucleotideCollection<char>();
            foreach (string name in new[] { "X", "Z" })
            {
                h.AddMember(new Polynucleotide<char>(name, "ACGT".ToCharArray()));
                l.AddMember(new Polynucleotide<char>(name, "ACGT".ToCharArray()));
            }
            // Both blocks are singletons, so they come back unchanged with null kappa and priors.
            Assert.Equal(new[] { "X", "Z" }, blocks(ki.PartitionSemipartition(prepartition, h, null, l, null, null, null, Path.Combine(dir, "FinalPartition.txt"))));

            // A block none of whose reads has a light chain is left out, and the blocks after it are still partitioned.
            var noLight = new Semipartition<string>();
            noLight.AddBlock(new HashSet<string>() { "X", "Z" });
            noLight.AddBlock(new HashSet<string>() { "Y" });
            // The {X,Z} block has no member in the empty lambda collection and is dropped. Y, a
            // singleton with no sequence in either collection, still comes through.
            Assert.Equal(new[] { "Y" }, blocks(ki.PartitionSemipartition(noLight, h, null, new PolynucleotideCollection<char>(), null, null, null, Path.Combine(dir, "FinalPartition.txt"))));
        }

        [Fact]
        public void F1_BlocksOverThirtyAreSetAsideAndSingletonsKeptWithoutScoring()
        {
            // 31 names, one past the size this test's name sets as the limit.
            var big = new HashSet<string>(Enumerable.Range(0, 31).Select(i => "s" + i));
            var prepartition = new Semipartition<string>();
            prepartition.AddBlock(big);
            prepartition.AddBlock(new HashSet<string>() { "alone" });
            var ki = new KinshipInferrer(runInfo(ChainType.Heavy), false, true);
            // Neither block is scored, so an empty sequence collection and a null prior are
            // enough.
            Semipartition<string> sp = ki.PartitionSemipartition(prepartition, new PolynucleotideCollection<char>(), null, Path.Combine(dir, "FinalPartition.txt"));

            Assert.Equal(new[] { "alone" }, blocks(sp));
            // The set-aside block's names are written, in any order, to Block1.txt beside the run
            // folder.
            Assert.Equal(big.OrderBy(n => n), File.ReadAllLines(dir + "\\Block1.txt").OrderBy(n => n));
            string[] progress = File.ReadAllLines(dir + "\\Progress.txt");
            // Progress columns as asserted: block number, block count, block size, then SKIPPED.
            // for the oversized one.
            Assert.Equal("1\t2\t31\tSKIPPED.", progress[0]);
            // The singleton's line begins 2, 2, 1; the rest of the line is not checked.
            Assert.StartsWith("2\t2\t1\t", progress[1]);
        }

        [Fact]
        public void F4_CDR3ComparisonThenMetaclanSharingThenROC()
        {
            string summaries = write("RearrangementSummaries.txt", "header\n" +
                summaryRow("P1", "IGHV1-2*01", "IGHJ4*02", "TGTGCGAGAGATTACTGG", 100, 2) +
                summaryRow("P2", "IGHV1-2*01", "IGHJ4*02", "TGTGCGAGAGATTACTGG", 100, 4) +
                summaryRow("P3", "IGHV3-23*01", "IGHJ4*02", "TGTGCGAAAGGGGGCTACTGG", 100, 0));
            ARPPSummaryCollection collection = ARPPSummaryCollection.Read(summaries);
            var marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(
                "P1\tIGHV1-2*01,1;|IGHJ4*02,1;\nP2\tIGHV1-2*01,0.5;IGHV1-3*01,0.5;|IGHJ4*02,1;\nP3\tIGHV3-23*01,1;|IGHJ4*02,1;\n");
            string comparison = Path.Combine(dir, "CDR3Comparison.txt");
            // Three reads give three pairs, one row each.
            ClanHelper<byte, byte>.CompareCDR3s(collection, marginals, comparison);

            // getCoClansButton_Click reads every row of CDR3Comparison.txt as a pair.
            Table t = new Table(comparison);
            Assert.Equal(3, t.NRows);
            var pairs = new List<string[]>();
            for (int i = 0; i < t.NRows; i++)
                pairs.Add(new string[] { t.Data[i, 0], t.Data[i, 1] });
            string[] p2p1 = Enumerable.Range(0, t.NColumns).Select(j => t.Data[0, j]).ToArray();
            // Columns 2 and 3 are substitutions over bases: 4/100 = 0.04 for P2 and 2/100 = 0.02
            // for P1.
            Assert.Equal(new[] { "P2", "P1", "0.04", "0.02" }, p2p1.Take(4));
            // Columns 5 and 6 hold both CDR3 lengths, 18 each.
            Assert.Equal(new[] { "18", "18" }, p2p1.Skip(5).Take(2));
            Assert.Equal("0", p2p1[10]);
            Assert.Equal("0.5", p2p1[11]);
            Assert.Equal("1", t.Data[1, 10]);

            // Metaclans.txt as assignClansButton_Click writes it: a header, then read and clan.
            string metaclans = write("Metaclans.txt", "ReadID\tClanID\tVGene\tJGene\tCDR3Length\tClanSize\n" +
                "P1\t0\tIGHV1-2\tIGHJ4\t18\t2\nP2\t0\tIGHV1-2\tIGHJ4\t18\t2\nP3\t1\tIGHV3-23\tIGHJ4\t21\t1\n");
            // Maps each ClanID to its reads in row order, so clan 0 is [P1, P2].
            Dictionary<int, List<string>> history = ClanHelper<byte, byte>.ReadMetaclans(new Table(metaclans));
            Assert.Equal(new[] { "P1", "P2" }, history[0]);
            List<string[]> shared = ClanHelper<byte, byte>.CoMetaclanal(pairs, history);
            // Column 2 is "1" only for the pair P2/P1, both in clan 0; each pair with P3 spans
            // clans 0 and 1.
            Assert.Equal(new[] { "1", "0", "0" }, shared.Select(r => r[2]));

            // Four steps give five points. Cutoffs 0.2 apart from 0.1 to 0.9 (0.1, 0.3, 0.5, 0.7,
            // 0.9) match this count and the 0.3 asserted at roc[1].
            List<double[]> roc = ClanHelper<byte, byte>.ComputeROCCurve(new List<Tuple<double, int>>() { Tuple.Create(0.9, 1), Tuple.Create(0.1, 0), Tuple.Create(0.5, 1) }, 4);
            Assert.Equal(5, roc.Count);
            // At the cutoff 0.3 both label-1 scores are above it and the label-0 score is not.
            Assert.Equal(new double[] { 0.3, 2, 1, 0, 0, 0, 0, 1 }, roc[1].Select(x => Math.Round(x, 9)));
        }

        /// <summary>
        /// A 28-column row of "0" with only name, V, D (NULL), J, CDR3, bases and substitutions set
        /// at the indexes the reader takes.
        /// </summary>
        static string summaryRow(string name, string v, string j, string cdr3, int bases, int substitutions)
        {
            string[] row = Enumerable.Repeat("0", 28).ToArray();
            row[0] = name;
            row[1] = v;
            row[5] = "NULL";
            row[9] = j;
            row[16] = cdr3;
            row[24] = bases.ToString();
            row[25] = substitutions.ToString();
            return string.Join("\t", row) + "\n";
        }

        [Fact]
        public void F4_MetaclanSharingNeedsEveryComparedNameInAMetaclan()
        {
            var history = new Dictionary<int, List<string>>() { { 0, new List<string>() { "P1" } } };
            // P9 belongs to no metaclan, so its lookup throws rather than counting as unshared.
            Assert.Throws<KeyNotFoundException>(() => ClanHelper<byte, byte>.CoMetaclanal(new List<string[]>() { new[] { "P1", "P9" } }, history));
        }

        [Fact]
        public void F5_QuasiallelesClusterIntoBallsUnderTheBundlesDistances()
        {
            string v1 = germline(ChainType.Heavy, SegmentType.V, "IGHV1-2*01");
            string v3 = germline(ChainType.Heavy, SegmentType.V, "IGHV3-23*01");
            var pc = new PolynucleotideCollection<char>();
            // Three IGHV1-2 variants and two IGHV3-23 variants, each mutant one substitution from
            // its germline.
            foreach (var (name, seq) in new[] { ("V1@a", v1), ("V1@b", mutate(v1, 20)), ("V1@c", mutate(v1, 200)), ("V3@a", v3), ("V3@b", mutate(v3, 100)) })
                pc.AddMember(new Polynucleotide<char>(name, seq.ToCharArray()));
            var qab = new QuasialleleBundle(pc);
            // The tests treat Distances as keyed with the lexically smaller name first, which is
            // why the metric orders the pair before indexing.
            Dictionary<string, Dictionary<string, double>> distances = qab.Distances;
            // The metric of testQABButton_Click.
            Ball<string>.Metric distancer = delegate (string s1, string s2)
            {
                // 2·d(s1,s2) − d(s1,s1) − d(s2,s2), which the next assertion shows is 0 for a name
                // against itself.
                return ((string.Compare(s1, s2) <= 0 ? 2 * distances[s1][s2] : 2 * distances[s2][s1]) - distances[s1][s1] - distances[s2][s2]);
            };
            Assert.Equal(0, distancer("V1@a", "V1@a"));
            Assert.True(distancer("V1@a", "V1@b") < distancer("V1@a", "V3@a"));

            // Asks for exactly two balls over all five names.
            var clust = Ball<string>.Cluster2FixedNumberOfBalls(pc.GetNames(), distancer, 2, 100);
            // The flag returned with the clustering must be true for the two-ball split to be
            // accepted.
            Assert.True(clust.Item2);
            Assert.Equal(new[] { "V1@a,V1@b,V1@c", "V3@a,V3@b" }, blocks(clust.Item1.Select(ball => new HashSet<string>(ball.Elements))));
        }
    }
}
