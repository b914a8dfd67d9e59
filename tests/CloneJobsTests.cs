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
    /// Group D (clones, clans, kinship) through the library calls their handlers make. Clones are
    /// rearrangements made by RecombinationMaker from the sample human libraries plus copies with
    /// a few V substitutions; the handlers themselves (dialogs, the window's fields) are not run.
    /// The libraries join paths with "\\", so files are read back under the same joined string.
    /// </summary>
    public class CloneJobsTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("clonejobs").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(dir) + "?*")) File.Delete(f); // the files written as dir + "\\name"
        }

        private static RearrangementParameters rp(string v, string d, string j, string vdn, string djn)
        {
            return new RearrangementParameters { VGeneSegmentName = v, RV = 2, DGeneSegmentName = d, RD1 = 1, RD2 = 2, JGeneSegmentName = j, RJ = 3,
                VDN = Converter.ToPMFs(vdn.ToCharArray()), DJN = Converter.ToPMFs(djn.ToCharArray()) };
        }

        private static readonly RearrangementParameters cloneA = rp("IGHV3-23*01", "IGHD3-22*01", "IGHJ4*02", "GGTCAG", "CCTAGA");
        // Same genes and CDR3 length as clone A, other N regions.
        private static readonly RearrangementParameters cloneB = rp("IGHV3-23*01", "IGHD3-22*01", "IGHJ4*02", "TTACGT", "AGGTTC");
        // Another J; another CDR3 length.
        private static readonly RearrangementParameters cloneC = rp("IGHV3-23*01", "IGHD3-22*01", "IGHJ6*02", "GGTCAG", "CCTAGA");
        private static readonly RearrangementParameters cloneD = rp("IGHV3-23*01", "IGHD3-22*01", "IGHJ4*02", "GGTCAGTAC", "CCTAGA");

        private static PMFOnRearrangementParameters uniformPrior(ChainType chain)
        {
            return GeneSegmentLibraryBuilder.ComputeUniformPrior(new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens).GeneSegmentLibraries);
        }

        /// <summary>
        /// The rearrangement of pars, then one copy per entry of mutations with substitutions at
        /// those V positions; named prefix0, prefix1, ...
        /// </summary>
        private static List<Polynucleotide<char>> clone(string prefix, RearrangementParameters pars, params int[][] mutations)
        {
            ChainType chain = pars.DGeneSegmentName == "NULL" ? ChainType.Kappa : ChainType.Heavy;
            var gslc = new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens);
            char[] founder = new RecombinationMaker(gslc, uniformPrior(chain)).MakeCharSequence(pars);
            var members = new List<Polynucleotide<char>> { new Polynucleotide<char>(prefix + 0, founder) };
            foreach (int[] positions in mutations)
            {
                char[] s = (char[])founder.Clone();
                foreach (int p in positions)
                    s[p] = s[p] == 'A' ? 'G' : 'A';
                members.Add(new Polynucleotide<char>(prefix + members.Count, s));
            }
            return members;
        }

        private static PolynucleotideCollection<char> collection(IEnumerable<Polynucleotide<char>> members)
        {
            return new PolynucleotideCollection<char>(members.ToList());
        }

        /// <summary>Parses each sequence as the Parse job does.</summary>
        private static List<ARPPSummary> parse(IEnumerable<Polynucleotide<char>> sequences)
        {
            var gslc = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens);
            var comparer = new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(0.05), new double[] { 2 }), new GapScores());
            var pc = new ParseController<byte>(500, 0.05, 4.6, 4.6, 4.6, gslc, comparer);
            var result = new List<ARPPSummary>();
            foreach (var p in sequences)
            {
                ARPPSummary s = ARPPSummary.GetSummary(pc.Parse(Converter.ToPolynucleotideByte(p), ChainType.Heavy), 4.6);
                s.QueryName = p.Name;
                result.Add(s);
            }
            return result;
        }

        /// <summary>The rearrangement summaries file the Parse job writes for these sequences.</summary>
        private string summaries(string name, IEnumerable<Polynucleotide<char>> sequences)
        {
            string path = Path.Combine(dir, name + ".txt");
            File.WriteAllLines(path, parse(sequences).Select(ARPPSummary.ToString).Prepend(ARPPSummary.SummaryHeader()));
            return path;
        }

        private static string[][] rows(string path)
        {
            return File.ReadAllLines(path).Skip(1).Select(l => l.Split('\t')).ToArray();
        }

        /// <summary>D1's clonotype files for a summary file.</summary>
        private ClonotypeAssigner assign(string summaryFile)
        {
            var ca = new ClonotypeAssigner();
            ca.ReadSummary(summaryFile);
            ca.MakeAssignments();
            ca.Write(dir);
            return ca;
        }

        /// <summary>The clonotype files D1 writes for these reads; returns the Clonotypes file.</summary>
        private string clonotypes(string name, IEnumerable<Polynucleotide<char>> reads)
        {
            assign(summaries(name, reads));
            return dir + "\\" + name + "Clonotypes.txt";
        }

        private static UCAInferrer inferrer(ChainType chain, PMFOnRearrangementParameters prior)
        {
            var ri = new RunInfo { Species = Species.Homo_sapiens, Chain = chain, ProbMutation = 0.05, ExcThreshold = 4.6, GapProbabilities = new GapProbabilities() };
            return new UCAInferrer(ri, new KimuraEvolutionModel(mu, new double[] { 2.0 }), prior, null);
        }

        private static readonly double mu = JCEvolutionModel.ProbabilityToDistance(0.05);

        /// <summary>MDL of one UCA inference, as deltaMDL reads it after each Process.</summary>
        private static double mdl(UCAInferrer inf, params Polynucleotide<char>[] members)
        {
            inf.Process(collection(members), mu, false, true);
            return inf.MDL;
        }

        [Fact]
        public void D1ClonotypesGroupTheParsedReadsOfOneRearrangementApartFromOtherNRegions()
        {
            string file = summaries("reads", clone("a", cloneA, new[] { 40 }, new[] { 100, 160 }).Concat(clone("b", cloneB)));
            // Rows made from a0's: its CDR3 bar one base under another J allele, at 14 of 290 V bases
            // mutated; its CDR3 under another J gene; no CDR3 (skipped on reading); an unconvertible
            // CDR3 (cleaned away).
            string[] a0 = File.ReadLines(file).First(l => l.StartsWith("a0\t")).Split('\t');
            string cdr3 = a0[16], oneOff = cdr3.Substring(0, 4) + (cdr3[4] == 'A' ? 'G' : 'A') + cdr3.Substring(5);
            Func<string, string, string, string> row = (name, j, c) =>
                string.Join("\t", a0.Select((x, i) => i == 0 ? name : i == 9 ? j : i == 16 ? c : i == 24 ? "290" : i == 25 ? "14" : x));
            File.AppendAllLines(file, new[] { row("x", "IGHJ4*01", oneOff), row("j6", "IGHJ6*02", cdr3), row("none", "IGHJ4*02", "No CDR3"), row("bad", "IGHJ4*02", "TGT!CGA") });
            ClonotypeAssigner ca = assign(file);

            Assert.Equal(7, ca.RawCount);
            Assert.Equal(6, ca.Count);
            Assert.Equal(ca.ClonotypeHeader, File.ReadLines(dir + "\\readsClonotypes.txt").First());
            string[][] types = rows(dir + "\\readsClonotypes.txt");
            Assert.Equal(3, types.Length);
            Assert.Equal(new[] { "0", "IGHV3-23", "IGHJ4", cdr3, cdr3.Length.ToString(), "4" }, types[0].Take(5).Append(types[0][6]));
            Assert.Equal("1", types[1][6]);
            Assert.StartsWith("2\tIGHV3-23\tIGHJ6\t", string.Join("\t", types[2]));
            var assigned = rows(dir + "\\readsCloneAssignments.txt").ToDictionary(r => r[0], r => r);
            Assert.Equal(new[] { "0", "0", "0", "0", "1", "2" }, new[] { "a0", "a1", "a2", "x", "b0", "j6" }.Select(r => assigned[r][1]));
            // A read's rate is (substitutions + 1) / (bases + 10); the clone's is its members' mean.
            Assert.Equal(0.05, double.Parse(assigned["x"][5]), 12);
            Assert.Equal(assigned.Values.Where(r => r[1] == "0").Average(r => double.Parse(r[5])), double.Parse(types[0][7]), 12);
            // The one-base difference of x shows in its expected mismatch count against the consensus.
            Assert.True(double.Parse(assigned["x"][4]) > double.Parse(assigned["a1"][4]) + 0.5);
            // A clone's consensus, its founder's CDR3 after mutation, keeps each position's mass at 1.
            Assert.All(Bayeserizer.Posterior(Converter.ToPMFs("ACGT-".ToCharArray()), 0.2), p => Assert.Equal(1.0, p.Sum(), 12));
        }

        [Fact]
        public void D2AMemberOfAClanLowersTheMDLOfTheMergeAndAnotherRearrangementRaisesIt()
        {
            // GetClones on a Clustal alignment: deltaMDL(clan, {read}) = MDL(both) - MDL(clan) - MDL(read).
            PolynucleotideCollection<char> aligned = ClustalWrapper.RunClustalOmega(collection(
                clone("a", cloneA, new[] { 40 }, new[] { 100, 160 }).Concat(clone("b", cloneB))));
            var inf = inferrer(ChainType.Heavy, uniformPrior(ChainType.Heavy));
            Polynucleotide<char> a0 = aligned["a0"], a1 = aligned["a1"], a2 = aligned["a2"], b0 = aligned["b0"];

            double clan = mdl(inf, a0, a1);
            Assert.True(mdl(inf, a0, a1, a2) - clan - mdl(inf, a2) < 0);
            Assert.True(mdl(inf, a0, a1, b0) - clan - mdl(inf, b0) > 0);
        }

        [Fact]
        public void D2TheUCAAndTheMembersKeepTheirColumnsWhenBothRunPastTheAlignedEnd()
        {
            // The reads end in 4 changed J bases and 10 more: the UCA/root alignment stops before
            // them and the shorter overhang (the 4 J columns) is carried on for both.
            var founder = clone("a", cloneA)[0];
            var reads = clone("a", cloneA, new[] { 40 }, new[] { 100, 160 }).Select(p => new Polynucleotide<char>(p.Name,
                p.Seq.Select((c, i) => i < p.Seq.Length - 4 ? c : (c == 'C' ? 'G' : 'C')).Concat("ACGTACGTAC").ToArray())).ToList();
            var inf = inferrer(ChainType.Heavy, uniformPrior(ChainType.Heavy));
            inf.Process(collection(reads), mu, false, true);

            var modal = inf.HNodePosteriors.ToDictionary(kv => kv.Key.Name, kv => new string(Converter.GetModalChars(kv.Value.Seq)));
            Assert.EndsWith(new string(founder.Seq.TakeLast(10).ToArray()), modal["UCA"]);
            Assert.StartsWith(modal["a0"], new string(reads[0].Seq));
            Assert.Equal(founder.Seq.Length, modal["a0"].Length);
        }

        [Fact]
        public void D3SingleReadParsesKeyTheirRearrangementsOnceAndSharedKeysCarryTheNRegionsCompared()
        {
            // compareRearrangPars: one Process per read; testKinship keys each read's
            // rearrangements by value and compares the N regions of the keys both reads hold.
            var reads = clone("a", cloneA, new[] { 40, 100 }).Concat(clone("b", cloneB)).ToList();
            var inf = inferrer(ChainType.Heavy, uniformPrior(ChainType.Heavy));
            var keepers = reads.Select(r => { mdl(inf, r); return inf.HRearrParams; }).ToList();

            var keys = keepers.Select(k => Enumerable.Range(0, k.Count).Select(i => k[i].Item).ToList()).ToList();
            foreach (var k in keys)
                Assert.Equal(k.Count, k.Distinct().Count());
            Assert.Equal(keepers[0].TopItem, keepers[1].TopItem);
            // Per key both reads hold: the product over N positions of the two PMFs' overlap.
            Func<double[][], double[][], double> overlap = (x, y) => x.Select((p, i) => p.Zip(y[i], (u, v) => u * v).Sum()).Aggregate(1.0, (u, v) => u * v);
            Func<int, int, double> best = (r, t) => keys[r].Where(keys[t].Contains).Select(k =>
            {
                var o = keys[t].First(k.Equals);
                return overlap(k.VDN, o.VDN) * overlap(k.DJN, o.DJN);
            }).DefaultIfEmpty(0).Max();
            Assert.True(best(0, 1) > 0.9);
            Assert.True(best(0, 2) < 0.01);
        }

        [Fact]
        public void D4ALightChainCloneHasAFiniteMDLOnlyUnderThePriorOfItsOwnChain()
        {
            // assignLightChainsGivenHeavyChains: a kappa sub-clone aligned and inferred with the
            // kappa uniform prior; the lambda prior gives its rearrangements no mass.
            var kappa = clone("k", rp("IGKV3-20*01", "NULL", "IGKJ1*01", "", "GTACC"), new[] { 50 }, new[] { 120, 200 });
            var inf = inferrer(ChainType.Kappa, uniformPrior(ChainType.Kappa));
            inf.Process(ClustalWrapper.RunClustalOmega(collection(kappa)), mu, false, true);

            Assert.True(inf.MDL > 0 && !double.IsInfinity(inf.MDL));
            Assert.Equal("IGKV3-20*01", inf.LRearrParams.TopItem.VGeneSegmentName);
            Assert.Equal(double.PositiveInfinity, RearrangementParameters.GetMDL(inf.LRearrParams, uniformPrior(ChainType.Lambda)));
            // So is the MDL of no rearrangement at all, which deltaMDL reports as unrelated.
            Assert.Equal(double.PositiveInfinity, RearrangementParameters.GetMDL(new ScoreKeeper<RearrangementParameters>(), uniformPrior(ChainType.Kappa)));
        }

        [Fact]
        public void D5ClansGroupReadsByGenesAndCDR3LengthAndMetaclansByGenesOnly()
        {
            string file = summaries("clans", clone("a", cloneA, new[] { 40 }).Concat(clone("b", cloneB)).Concat(clone("c", cloneC)).Concat(clone("d", cloneD)));
            List<CloneSequenceInfo> info = ClonotypeAssigner.ReadCloneSequenceInfo(file);

            // assignClansButton_Click keys its assembly by ClanType; metaclans set CDR3Length to 0.
            Func<bool, List<string>> groups = meta =>
            {
                var assembly = new Dictionary<ClanType, List<string>>();
                foreach (var p in info)
                {
                    var x = new ClanType() { CDR3Length = meta ? 0 : p.CDR3.Seq.Length, VGene = p.VGene, JGene = p.JGene };
                    if (!assembly.ContainsKey(x))
                        assembly.Add(x, new List<string>());
                    assembly[x].Add(p.CDR3.Name);
                }
                return assembly.Values.Select(v => string.Join(",", v)).ToList();
            };
            Assert.Equal(new[] { "a0,a1,b0", "c0", "d0" }, groups(false));
            Assert.Equal(new[] { "a0,a1,b0,d0", "c0" }, groups(true));

            // A mixed clone of the same file knows no chain ids yet, so it claims no semiclone.
            Assert.False(new MixedClone().ShouldContain(new SemiClone(0, 1)));
        }

        [Fact]
        public void D6ZPairsKeepOnlyCompatibleRelatedPairsAndTheirUCAKinshipIsNegative()
        {
            var reads = clone("a", cloneA, new[] { 40 }, new[] { 100 }).Concat(clone("b", cloneB)).Concat(clone("d", cloneD)).ToList();
            List<CloneSequenceInfo> q = ClonotypeAssigner.ReadCloneSequenceInfo(summaries("z", reads));

            // ZPairsOneCollection, with the window's zThreshold of -1.96.
            var kept = new List<string>();
            for (int i = 0; i < q.Count; i++)
                for (int j = i + 1; j < q.Count; j++)
                {
                    if (q[i].CDR3.Seq.Length != q[j].CDR3.Seq.Length || !Clonotype.AreCompatible(q[i], q[j])) continue;
                    double muPair = q[i].Mu + q[j].Mu - 4.0 * q[i].Mu * q[j].Mu / 3.0;
                    if (Bayeserizer.Z(q[i].CDR3.Seq, q[j].CDR3.Seq, muPair) > -1.96)
                        kept.Add(q[i].CDR3.Name + "-" + q[j].CDR3.Name);
                }
            Assert.Equal(new[] { "a0-a1", "a0-a2", "a1-a2" }, kept);

            // testKinship(p1, p2): getUCA of the pair minus getUCA of each alone (ProcessSimple).
            var inf = inferrer(ChainType.Heavy, uniformPrior(ChainType.Heavy));
            Func<Polynucleotide<char>[], double> uca = p => inf.ProcessSimple(collection(p), mu, true, false);
            Assert.True(uca(new[] { reads[0], reads[1] }) - uca(new[] { reads[0] }) - uca(new[] { reads[1] }) < 0);
        }

        [Fact]
        public void D7ClonotypeFilesOfTwoRunsLoadAboveTheSizeFloorAndMatchTheSameClone()
        {
            var a = clone("a", cloneA, new[] { 40 }, new[] { 100 }, new[] { 160 });
            string first = clonotypes("visit1", a.Take(3).Concat(clone("b", cloneB)));
            string second = clonotypes("visit2", a.Skip(3).Concat(clone("c", cloneC)));

            var cm = new CloneManager(2);
            cm.ReadClonotypeFile(first);
            Assert.Equal(new[] { 0 }, cm.clonotypes.Keys);

            // Clone 0 of the second run (A) matches A of the first rather than B, which has the same
            // genes and CDR3 length; clone 1 (C) has no clone of its genes and length to match.
            // Genes match whatever allele a file names.
            var matcher = new CloneMatcher();
            matcher.ReadClonotypeFile(second, 1);
            string alleles = Path.Combine(dir, "alleles.txt");
            File.WriteAllText(alleles, File.ReadAllText(first).Replace("\tIGHJ4\t", "\tIGHJ4*02\t"));
            matcher.ReadClonotypeFile(alleles, 2);
            Dictionary<int, IntDoublePair> matches = matcher.SeekMatches();
            Assert.Equal(new[] { 0, 1 }, matches.Keys);
            Assert.Equal(0, matches[0].Integer);
            Assert.True(matches[0].Real > 0);
            Assert.Equal(-1, matches[1].Integer);
            Assert.Equal(double.NegativeInfinity, matches[1].Real);
        }

        [Fact]
        public void D8GeneUsageOfParsedReadsReadsBackAndSharesMassOnlyBetweenReadsOfCommonGenes()
        {
            List<ARPPSummary> parsed = parse(clone("a", cloneA).Concat(clone("b", cloneB)).Concat(clone("c", cloneC)));
            string usage = string.Concat(parsed.Select(s => s.QueryName + "\t" + ClanHelper<byte, byte>.WriteGeneUseageInfo(s.GeneSegmentMarginals) + "\n"));
            Dictionary<string, ParsedARMarginals> marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(usage);

            // TestKinshipInPairs: the shared V mass times the shared J mass; 0 skips deltaMDL.
            Func<string, string, double> shared = (x, y) =>
                marginals[x].VMarginals.Where(kv => marginals[y].VMarginals.ContainsKey(kv.Key)).Sum(kv => kv.Value * marginals[y].VMarginals[kv.Key]) *
                marginals[x].JMarginals.Where(kv => marginals[y].JMarginals.ContainsKey(kv.Key)).Sum(kv => kv.Value * marginals[y].JMarginals[kv.Key]);
            Assert.True(shared("a0", "b0") > 0.5);
            Assert.Equal(0.0, shared("a0", "c0"));
        }

        [Fact]
        public void ProcessRefusesMembersOfUnequalLengthSoDeltaMDLRealignsAMergedSet()
        {
            var a = clone("a", cloneA)[0];
            var d = clone("d", cloneD)[0];
            var inf = inferrer(ChainType.Heavy, uniformPrior(ChainType.Heavy));
            Assert.Throws<ArgumentException>(() => inf.Process(collection(new[] { a, d }), mu, false, true));
        }

        [Fact]
        public void CloneSequenceInfoNeedsEveryColumnItReads()
        {
            string file = Path.Combine(dir, "short.txt");
            File.WriteAllLines(file, new[] { "READID\tVGene\tJGene\tCDR3\t#VHBases", "r1\tIGHV3-23*01\tIGHJ4*02\tTGTGCG\t290" });
            var e = Assert.Throws<IOException>(() => ClonotypeAssigner.ReadCloneSequenceInfo(file));
            Assert.Contains("#VHSubstitutions", e.Message);
        }
    }
}
