/*
 * Runs the rearrangement-parameter PMF pipeline on reads made from known rearrangements. posterior
 * parses each read, computes its posterior under a uniform prior and averages the posteriors. The
 * tests write that mean as text, read it back and factorise it into segment marginals and trim
 * conditionals. They also marginalise it over alleles or genes, rebuild a per-allele prior from
 * the factors, sum N regions by length and synthesise repertoires. Each test instance writes its
 * files into its own temporary directory, which Dispose deletes. The heavy posterior is computed
 * once through a static Lazy and shared by every test that uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using MMLib3;
using TBKMath;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rearrangement-parameter PMF jobs (group C) through the library code their handlers
    /// call, on sequences made here from the sample human germline libraries. The window's own
    /// file-reading steps (demarginalize, getNSizeDictionary) are mirrored on TBKMath.Table, as
    /// MainWindow cannot be made on the test host.
    /// </summary>
    public class PMFJobsTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps test instances that run at the same time from sharing files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pmfjobs-" + Guid.NewGuid().ToString("N"));

        public PMFJobsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Deletes recursively, so every file written through file goes with it.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Overwrites any earlier file of the same name in this instance's directory and returns
        /// the full path for the readers.
        /// </summary>
        private string file(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static RearrangementParameters rp(string v, int rv, string d, int rd1, int rd2, string j, int rj, string vdn, string djn)
        {
            return new RearrangementParameters
            {
                VGeneSegmentName = v, RV = rv, DGeneSegmentName = d, RD1 = rd1, RD2 = rd2, JGeneSegmentName = j, RJ = rj,
                VDN = Converter.ToPMFs(vdn.ToCharArray()), DJN = Converter.ToPMFs(djn.ToCharArray())
            };
        }

        /// <summary>
        /// Two heavy rearrangements of IGHV1-2 and one of IGHV3-23.
        /// </summary>
        private static readonly RearrangementParameters[] heavy =
        {
            rp("IGHV1-2*02", 2, "IGHD6-13*01", 2, 3, "IGHJ4*02", 4, "CCTAC", "GGCT"),
            rp("IGHV1-2*02", 1, "IGHD3-22*01", 3, 2, "IGHJ6*02", 3, "GAT", "CCGA"),
            rp("IGHV3-23*01", 3, "IGHD4-17*01", 1, 4, "IGHJ4*02", 2, "TTAG", "AC")
        };

        /// <summary>
        /// Static and lazy, so the costly parse of the three heavy reads runs at most once for all
        /// tests in the class, on first use.
        /// </summary>
        private static readonly Lazy<PMFOnRearrangementParameters> heavyPosterior =
            new Lazy<PMFOnRearrangementParameters>(() => posterior(ChainType.Heavy, heavy, null));

        /// <summary>
        /// The steps of computePosteriorOnRearrangmentParametersByThread on sequences made from
        /// the rearrangements: align to VH for the mutation rate, parse, score the layouts, take
        /// each sequence's posterior under the uniform prior and fold it into the running mean.
        /// </summary>
        private static PMFOnRearrangementParameters posterior(ChainType chain, RearrangementParameters[] rps, List<PMFOnRearrangementParameters> each)
        {
            var gslc = new GeneSegmentLibraryCollection(chain, Species.Homo_sapiens);
            // The uniform prior only serves to make the reads; the prior for the posterior is
            // built later from pc1's own libraries.
            var maker = new RecombinationMaker(gslc, GeneSegmentLibraryBuilder.ComputeUniformPrior(gslc.GeneSegmentLibraries));
            var pc = new PolynucleotideCollection<char>();
            // Reads are named s0, s1 and so on in the order of rps.
            for (int i = 0; i < rps.Length; i++)
                pc.AddMember(new Polynucleotide<char>("s" + i, maker.MakeCharSequence(rps[i])));

            var comparer = new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(0.05), new double[] { 2 }), new GapScores(new GapProbabilities()));
            // pc1 keeps the comparer it is given, so later changes to comparer.Distance also
            // change how pc1 aligns and parses.
            var pc1 = new ParseController<byte>(pc.MaxLength, 0.05, 4.6, 4.6, 4.6, chain, Species.Homo_sapiens, comparer, false, false);
            PMFOnRearrangementParameters priorPMF = GeneSegmentLibraryBuilder.ComputeUniformPrior(pc1.GeneSegmentLibraries);
            var recomb = new Recombinator<byte, byte>(4.6);
            PMFOnRearrangementParameters grandPMF = null;
            double processedCount = 0;
            foreach (Polynucleotide<char> p in pc)
            {
                var charB = Converter.ToPolynucleotideByte(p);
                // The distance is reset before each VH alignment because the previous pass changed
                // it; without the reset, one read's mutation rate would carry into the next read's
                // alignment.
                comparer.Distance = JCEvolutionModel.ProbabilityToDistance(0.05);
                MutationList ml = MutationFinder.GetMutations(pc1.AlignToVH(charB), 0, 0, 0);
                // Pseudocounts keep the rate above zero. For example, 3 substitutions over 275
                // bases give 4/300, about 0.0133; a read with no substitutions still gets
                // 1/(TotalBases+25).
                comparer.Distance = JCEvolutionModel.ProbabilityToDistance((ml.TotalSubstitutions + 1.0) / (ml.TotalBases + 25.0));
                ParsedARFactors<byte, byte> ar = pc1.Parse(charB, chain);
                Polynucleotide<double[]> forIC = Converter.ToPolynucleotidePMF(charB);
                // normFactors come from the PMF read before Normalize changes it, and both go to
                // ComputeLogLikelihood.
                double[] normFactors = LikelihoodByteComparer.ScoreArray(forIC);
                Utilities.Normalize(forIC);
                recomb.ComputeLogLikelihood(ar, normFactors, forIC);
                var pmf = RearrangementParameters.ComputePosteriorsOnRearragementParameters(recomb.LogLikelihoods, priorPMF);
                // each is optional and receives every per-read posterior in read order.
                each?.Add(pmf);
                processedCount += 1;
                // Running-mean weights. For the first read they are 0 and 1, so the prior passed
                // in is ignored and the mean becomes that read's posterior. For the third read
                // they are 2/3 and 1/3.
                double[] aggregateArray = { (processedCount - 1) / processedCount, 1 / processedCount };
                grandPMF = PMFOnRearrangementParameters.WeightedMean(processedCount < 2 ? priorPMF : grandPMF, pmf, aggregateArray);
            }
            // Null when rps is empty, since the loop never assigns grandPMF.
            return grandPMF;
        }

        private static double mass(Dictionary<string, Dictionary<int, double>> t, string prefix = "")
        {
            // An empty prefix matches every key, so the default sums the whole table.
            return t.Where(g => g.Key.StartsWith(prefix)).Sum(g => g.Value.Values.Sum());
        }

        private static double mass(Dictionary<string, Dictionary<int, Dictionary<int, double>>> t)
        {
            return t.Values.Sum(g => g.Values.Sum(r => r.Values.Sum()));
        }

        /// <summary>
        /// The factor files read as demarginalize (MainWindow.PMFsAndZPairs.cs) reads them.
        /// </summary>
        private static PMFOnRearrangementParameters readFactors(string gsFile, string rvFile, string rjFile, string rdFile)
        {
            var f = new PMFOnRearrangementParameters { VPMF = new(), JPMF = new(), DPMF = new(), RVonVPMF = new(), RJonJPMF = new(), RDonDPMF = new() };
            var table = new Table(gsFile);
            for (int i = 0; i < table.NRows; i++)
            {
                // The segment type is the fourth character of the name (V in IGHV...); rows with
                // any other letter there are skipped.
                char type = table.Data[i, 0][3];
                var marginal = type == 'V' ? f.VPMF : type == 'J' ? f.JPMF : type == 'D' ? f.DPMF : null;
                marginal?.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
            }
            // The RV and RJ files share one layout: name, trim, probability. A repeated
            // name-and-trim pair makes Add throw.
            foreach (var (name, conditional) in new[] { (rvFile, f.RVonVPMF), (rjFile, f.RJonJPMF) })
            {
                table = new Table(name);
                for (int i = 0; i < table.NRows; i++)
                {
                    // TryAdd creates the inner table only on a name's first row, so later rows for
                    // that name add to it.
                    conditional.TryAdd(table.Data[i, 0], new Dictionary<int, double>());
                    conditional[table.Data[i, 0]].Add(int.Parse(table.Data[i, 1]), double.Parse(table.Data[i, 2]));
                }
            }
            // The RD file carries both D trims before the probability and is nested as name, RD1,
            // then RD2.
            table = new Table(rdFile);
            for (int i = 0; i < table.NRows; i++)
            {
                f.RDonDPMF.TryAdd(table.Data[i, 0], new Dictionary<int, Dictionary<int, double>>());
                f.RDonDPMF[table.Data[i, 0]].TryAdd(int.Parse(table.Data[i, 1]), new Dictionary<int, double>());
                f.RDonDPMF[table.Data[i, 0]][int.Parse(table.Data[i, 1])].Add(int.Parse(table.Data[i, 2]), double.Parse(table.Data[i, 3]));
            }
            return f;
        }

        /// <summary>
        /// processPostComputePosterior's files from a posterior file: the gene marginals after
        /// marginalising over alleles and the trim conditionals after marginalising over genes,
        /// read back as demarginalize reads them.
        /// </summary>
        private PMFOnRearrangementParameters factorFiles(string posteriorFile)
        {
            var pmf = PMFOnRearrangementParameters.Read(posteriorFile);
            // The gene marginals come from the allele-marginalised factors, while the trim
            // conditionals below come from the gene-marginalised ones. Of each four-text
            // WriteFactors result, the first holds the marginals and the next three hold RV, RJ
            // and RD.
            string[] alleles = PMFOnRearrangementParameters.WriteFactors(PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.MarginalizeOverAlleles(pmf)));
            string[] genes = PMFOnRearrangementParameters.WriteFactors(PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.MarginalizeOverGenes(pmf)));
            // The file names are the ones processPostComputePosterior writes.
            return readFactors(file("GeneSegmentPMF.txt", alleles[0]), file("RVOnVPMFOverGenes.txt", genes[1]),
                file("RJOnJPMFOverGenes.txt", genes[2]), file("RDOnDPMFOverGenes.txt", genes[3]));
        }

        // C1
        [Fact]
        public void PosteriorOnRearrangementParametersIsTheMeanOfTheSequencesPosteriors()
        {
            var each = new List<PMFOnRearrangementParameters>();
            var grand = posterior(ChainType.Heavy, heavy, each);

            // One posterior per read, added in the order the reads were made.
            Assert.Equal(3, each.Count);
            // The running weights (n-1)/n and 1/n leave every sequence an equal share.
            foreach (var v in grand.VRVPMF)
                foreach (var r in v.Value)
                    Assert.Equal(each.Average(e => e.VRVPMF.TryGetValue(v.Key, out var t) && t.TryGetValue(r.Key, out double x) ? x : 0), r.Value, 12);
            // Each joint table of the mean carries total mass 1, as every per-read posterior does.
            Assert.Equal(1.0, mass(grand.VRVPMF), 9);
            Assert.Equal(1.0, mass(grand.JRJPMF), 9);
            Assert.Equal(1.0, mass(grand.DRDPMF), 9);
            Assert.Equal(1.0, grand.DJNPMF.Values.Sum(), 9);
            // Two of the three sequences were made from IGHV1-2, one from IGHV3-23.
            Assert.Equal(2.0 / 3, mass(grand.VRVPMF, "IGHV1-2*"), 2);
            Assert.Equal(1.0 / 3, mass(grand.VRVPMF, "IGHV3-23*"), 2);
            // Every gene of the prior stays in the posterior, at zero where no sequence took it.
            Assert.Equal(0.0, mass(grand.VRVPMF, "IGHV4-34*"));

            // A write followed by a read must keep each made event's probability exactly.
            var read = PMFOnRearrangementParameters.Read(file("RearrangementParametersPosteriorPMFs.txt", PMFOnRearrangementParameters.Write(grand)));
            foreach (var made in heavy)
                Assert.Equal(grand.Probability(made), read.Probability(made));
            // With a D table, a D trim pair it lacks makes the event impossible.
            Assert.True(read.Probability(heavy[0]) > 0);
            // RD2 of 99 is absent from the D table, so the event gets zero probability.
            Assert.Equal(0.0, read.Probability(rp("IGHV1-2*02", 2, "IGHD6-13*01", 2, 99, "IGHJ4*02", 4, "CCTAC", "GGCT")));
            // Every N line starts with the junction name and the tab-separated bases, which may be
            // empty.
            Assert.All(PMFOnRearrangementParameters.WriteNs(grand).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries),
                line => Assert.Matches("^(VDN|DJN)\t[ACGT]*\t", line));
        }

        // C2
        [Fact]
        public void FactorizingThePosteriorFileGivesGeneMarginalsAndTrimConditionals()
        {
            var grand = heavyPosterior.Value;
            // Factorised after a write and a read, so the test covers the text format as the job
            // sees it.
            var f = PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.Read(file("posterior.txt", PMFOnRearrangementParameters.Write(grand))));
            string[] text = PMFOnRearrangementParameters.WriteFactors(f);

            // Each joint entry must equal the segment's marginal times its trim conditional.
            foreach (var v in grand.VRVPMF)
                foreach (var r in v.Value)
                    Assert.Equal(r.Value, f.VPMF[v.Key] * f.RVonVPMF[v.Key][r.Key], 12);
            foreach (var j in grand.JRJPMF)
                foreach (var r in j.Value)
                    Assert.Equal(r.Value, f.JPMF[j.Key] * f.RJonJPMF[j.Key][r.Key], 12);
            // The D conditional is normalised over (RD1, RD2) jointly.
            foreach (var d in grand.DRDPMF)
                foreach (var r1 in d.Value)
                    foreach (var r2 in r1.Value)
                        Assert.Equal(r2.Value, f.DPMF[d.Key] * f.RDonDPMF[d.Key][r1.Key][r2.Key], 12);
            // A segment with no mass gets zero conditionals rather than a division by zero.
            Assert.Equal(0.0, f.VPMF["IGHV4-34*01"]);
            // IGHV4-34*01 carries no mass, and all of its RV conditionals are 0.
            Assert.All(f.RVonVPMF["IGHV4-34*01"].Values, p => Assert.Equal(0.0, p));

            // The four texts are the gene marginals followed by the RV, RJ and RD conditionals, in
            // that order.
            Assert.Equal(4, text.Length);
            Assert.Contains("IGHV1-2*02\t" + f.VPMF["IGHV1-2*02"], text[0].Split(Environment.NewLine));
            Assert.Contains("IGHJ4*02\t4\t" + f.RJonJPMF["IGHJ4*02"][4], text[2].Split(Environment.NewLine));
            Assert.Contains("IGHD6-13*01\t2\t3\t" + f.RDonDPMF["IGHD6-13*01"][2][3], text[3].Split(Environment.NewLine));
            // GeneSegmentPMF.txt holds the V, J and D marginals together, each summing to 1.
            var table = new Table(file("GeneSegmentPMF.txt", text[0]));
            // Rows are grouped by the segment letter at index 3, the same rule readFactors uses.
            var sums = Enumerable.Range(0, table.NRows).GroupBy(i => table.Data[i, 0][3]).ToDictionary(g => g.Key, g => g.Sum(i => double.Parse(table.Data[i, 1])));
            Assert.Equal(new[] { 'D', 'J', 'V' }, sums.Keys.OrderBy(k => k));
            Assert.All(sums.Values, s => Assert.Equal(1.0, s, 9));
        }

        // C3
        [Fact]
        public void MarginalizingThePosteriorFileOverAllelesAndOverGenes()
        {
            // The shared posterior again passes through its text form first.
            var pmf = PMFOnRearrangementParameters.Read(file("posterior.txt", PMFOnRearrangementParameters.Write(heavyPosterior.Value)));
            var byAllele = PMFOnRearrangementParameters.Factorize(pmf);

            var alleles = PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.MarginalizeOverAlleles(pmf));
            // Allele marginalisation drops the allele suffix, so IGHV4-34 appears even though its
            // alleles carry no mass.
            Assert.Equal(new[] { "IGHV1-2", "IGHV3-23", "IGHV4-34" }, alleles.VPMF.Keys.OrderBy(k => k));
            // A gene's marginal is the sum over its alleles, here IGHV1-2*01 and IGHV1-2*02.
            Assert.Equal(byAllele.VPMF["IGHV1-2*01"] + byAllele.VPMF["IGHV1-2*02"], alleles.VPMF["IGHV1-2"], 12);
            Assert.Equal(byAllele.DPMF.Where(d => d.Key.StartsWith("IGHD6-13*")).Sum(d => d.Value), alleles.DPMF["IGHD6-13"], 12);

            // Over genes, each segment type keeps one entry whose trims mix those of all genes by
            // their mass. The collapsed names keep the segment letter at index 3, so the result
            // written out reads back into the same tables.
            var overGenes = PMFOnRearrangementParameters.MarginalizeOverGenes(pmf);
            var back = PMFOnRearrangementParameters.Read(file("genes.txt", PMFOnRearrangementParameters.Write(overGenes)));
            // The gene-level tables must read back equal to those written.
            Assert.Equal(overGenes.VRVPMF["IGHV"], back.VRVPMF["IGHV"]);
            Assert.Equal(overGenes.JRJPMF["IGHJ"], back.JRJPMF["IGHJ"]);
            Assert.Equal(overGenes.DRDPMF["IGHD"], back.DRDPMF["IGHD"]);
            var genes = PMFOnRearrangementParameters.Factorize(overGenes);
            Assert.Equal(new[] { "IGHV" }, genes.VPMF.Keys);
            // Marginalising over genes leaves one key per segment type: the locus name with its
            // segment letter.
            Assert.Equal(new[] { "IGHD" }, genes.DPMF.Keys);
            // V's total mass is 1, so each trim's conditional over genes equals that trim's joint
            // mass summed over all V alleles.
            foreach (var r in genes.RVonVPMF["IGHV"])
                Assert.Equal(pmf.VRVPMF.Values.Sum(t => t.TryGetValue(r.Key, out double x) ? x : 0), r.Value, 12);
            Assert.Equal(1.0, genes.RJonJPMF["IGHJ"].Values.Sum(), 9);
        }

        // C4
        [Fact]
        public void DemarginalizingTheFactorFilesGivesAPriorOverEveryAllele()
        {
            // The factor files mix levels: gene marginals keyed by gene name and trim conditionals
            // under the single IGHV, IGHJ and IGHD keys.
            var factors = factorFiles(file("posterior.txt", PMFOnRearrangementParameters.Write(heavyPosterior.Value)));
            var gslc = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens, false);
            // ComputePrior spreads each gene's marginal over the library's alleles and multiplies
            // by the gene-level trim conditional.
            var prior = GeneSegmentLibraryBuilder.ComputePrior(gslc.GeneSegmentLibraries, factors);
            var read = PMFOnRearrangementParameters.Read(file("DemarginalizedPrior.txt", PMFOnRearrangementParameters.Write(prior)));

            // Every V allele in the library gets a row, including those of genes no read came
            // from.
            Assert.Equal(gslc.GeneSegmentLibraries[SegmentType.V].GeneSegments.Keys.OrderBy(k => k), read.VRVPMF.Keys.OrderBy(k => k));
            // Each allele takes an equal part of its gene's mass, laid over the trims of all genes.
            foreach (var r in factors.RVonVPMF["IGHV"])
                Assert.Equal(factors.VPMF["IGHV1-2"] / 2 * r.Value, read.VRVPMF["IGHV1-2*02"][r.Key], 12);
            foreach (var r in factors.RDonDPMF["IGHD"][2])
                Assert.Equal(factors.DPMF["IGHD6-13"] * r.Value, read.DRDPMF["IGHD6-13*01"][2][r.Key], 12);
            Assert.Equal(1.0, mass(read.VRVPMF), 9);
            Assert.Equal(1.0, mass(read.DRDPMF), 9);
            // The prior must give nonzero probability to an event actually made from these
            // alleles.
            Assert.True(read.Probability(heavy[0]) > 0);
        }

        // C5
        [Fact]
        public void NRegionStatisticsSumTheNsPosteriorBySize()
        {
            var grand = heavyPosterior.Value;
            // NsPosteriorPMFs.txt rows hold the junction, the N bases and the probability.
            var table = new Table(file("NsPosteriorPMFs.txt", PMFOnRearrangementParameters.WriteNs(grand)));
            // getNSizeDictionary: junction, then the N region's length, summing the probabilities.
            var sizes = new Dictionary<string, Dictionary<int, double>>();
            for (int i = 0; i < table.NRows; i++)
            {
                sizes.TryAdd(table.Data[i, 0], new Dictionary<int, double>());
                // The key is the N region's length, so N sequences of equal length add into one
                // entry.
                sizes[table.Data[i, 0]].TryAdd(table.Data[i, 1].Length, 0);
                sizes[table.Data[i, 0]][table.Data[i, 1].Length] += double.Parse(table.Data[i, 2]);
            }

            Assert.Equal(new[] { "DJN", "VDN" }, sizes.Keys.OrderBy(k => k));
            Assert.Equal(1.0, sizes["VDN"].Values.Sum(), 9);
            Assert.Equal(1.0, sizes["DJN"].Values.Sum(), 9);
            // DJN lengths 0 and 4 are checked; GetValueOrDefault gives 0 where no N of that length
            // was written, which matches the empty sum on the other side.
            foreach (int n in new[] { 0, 4 })
                Assert.Equal(grand.DJNPMF.Where(k => k.Key.Length == n).Sum(k => k.Value), sizes["DJN"].GetValueOrDefault(n), 12);
        }

        // C6
        [Fact]
        public void SyntheticRepertoireJoinsDrawnSegmentsAndNRegions()
        {
            var glc = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens, true);
            var RM = new RecombinationMaker(glc, GeneSegmentLibraryBuilder.ComputeUniformPrior(glc.GeneSegmentLibraries));
            // V is fixed, and RANDOM makes J and D be drawn for each sequence.
            var fixedRp = new RearrangementParameters { VGeneSegmentName = "IGHV3-23*01", JGeneSegmentName = "RANDOM", DGeneSegmentName = "RANDOM" };
            // The VDN is GGA or empty with equal weight, and the DJN is always TT.
            var vdn = new NRegionGenerator(new Dictionary<string, double> { { "GGA", 1 }, { "", 1 } });
            var djn = new NRegionGenerator(new Dictionary<string, double> { { "TT", 1 } });

            PolynucleotideCollection<char> result = RM.MakeVDJs(40, fixedRp, vdn, djn);

            // Made sequences are named by their index, 0 to 39, and Parameters holds each one's
            // draws under the same key.
            Assert.Equal(Enumerable.Range(0, 40).Select(i => i.ToString()), result.Cast<Polynucleotide<char>>().Select(p => p.Name));
            Assert.Equal(result.Cast<Polynucleotide<char>>().Select(p => p.Name), RM.Parameters.Keys);
            // Every made sequence must start with the first 279 bases of this V.
            string v = new string(Converter.ToChars(glc.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV3-23*01").Pn.Subsequence(0, 279)));
            foreach (Polynucleotide<char> s in result)
            {
                RearrangementParameters q = RM.Parameters[s.Name];
                Assert.Equal("IGHV3-23*01", q.VGeneSegmentName);
                Assert.Contains(new string(Converter.ToChars(q.VDN)), new[] { "GGA", "" });
                Assert.Equal("TT", new string(Converter.ToChars(q.DJN)));
                string seq = new string(s.Seq);
                Assert.StartsWith(v, seq);
                var j = glc.GeneSegmentLibraries[SegmentType.J].GetGeneSegment(q.JGeneSegmentName);
                // The read must end with the J past its P region and past RJ trimmed bases. A
                // negative RJ trims nothing in this check.
                Assert.EndsWith(new string(Converter.ToChars(j.Pn.Seq)).Substring(j.PRegionLength + Math.Max(q.RJ, 0)), seq);
            }
            // With 40 draws, more than one J and more than one D must appear.
            Assert.True(RM.Parameters.Values.Select(q => q.JGeneSegmentName).Distinct().Count() > 1);
            Assert.True(RM.Parameters.Values.Select(q => q.DGeneSegmentName).Distinct().Count() > 1);

            // A D trimmed to one base keeps that base: both ends of the D are inclusive.
            var d = glc.GeneSegmentLibraries[SegmentType.D].GetGeneSegment("IGHD3-22*01");
            // RD1 stays 0, so this RD2 trims all but one base of the D's core. For a 31-base D
            // with a 6-base P region, RD2 is 18 and the 19-base core keeps one base.
            var oneBase = new RearrangementParameters { VGeneSegmentName = "IGHV3-23*01", DGeneSegmentName = "IGHD3-22*01", RD2 = d.Pn.Seq.Length - 2 * d.PRegionLength - 1,
                JGeneSegmentName = "IGHJ4*02", VDN = Converter.ToPMFs(new char[0]), DJN = Converter.ToPMFs(new char[0]) };
            var noD = new RearrangementParameters(oneBase) { DGeneSegmentName = "NULL" };
            var vGene = glc.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV3-23*01");
            string withD = new string(RM.MakeCharSequence(oneBase));
            // The kept base is the core's first, at index PRegionLength. It sits right where the V
            // ends without its P region, since RV is 0 here.
            Assert.Equal(new string(RM.MakeCharSequence(noD)).Insert(vGene.Pn.Seq.Length - vGene.PRegionLength, Converter.ToChars(d.Pn.Seq)[d.PRegionLength].ToString()), withD);
            // The PMF sequence must have the same length as the char sequence.
            Assert.Equal(withD.Length, RM.MakePMFSequence(oneBase).Length);
        }

        [Fact]
        public void LightChainPosteriorHasNoDFromItsFilesThroughToSynthesis()
        {
            // Light-chain events have no D: the D is "NULL", its trims are 0 and the VDN is empty.
            var kappa = new[] { rp("IGKV1-39*01", 1, "NULL", 0, 0, "IGKJ2*01", 2, "", "AC"), rp("IGKV3-20*01", 2, "NULL", 0, 0, "IGKJ1*01", 1, "", "GTC") };
            string posteriorFile = file("posterior.txt", PMFOnRearrangementParameters.Write(posterior(ChainType.Kappa, kappa, null)));

            var read = PMFOnRearrangementParameters.Read(posteriorFile);
            // A posterior built only from light-chain reads has no D table at all, rather than an
            // empty one.
            Assert.Null(read.DRDPMF);
            // Without D an event's probability is its V and J entries'; a J trim the table lacks
            // makes it impossible.
            Assert.Equal(read.VRVPMF["IGKV1-39*01"][1] * read.JRJPMF["IGKJ2*01"][2], read.Probability(kappa[0]));
            // An RJ of 99 is absent from the J table, so the event gets zero probability.
            Assert.Equal(0.0, read.Probability(rp("IGKV1-39*01", 1, "NULL", 0, 0, "IGKJ2*01", 99, "", "AC")));
            // Copied or marginalised (C3), it still has no D table, and its events keep their probability.
            Assert.Equal(read.Probability(kappa[0]), new PMFOnRearrangementParameters(read).Probability(kappa[0]));
            Assert.Equal(read.VRVPMF["IGKV1-39*01"][1] * read.JRJPMF["IGKJ2*01"][2],
                PMFOnRearrangementParameters.MarginalizeOverAlleles(read).Probability(rp("IGKV1-39", 1, "NULL", 0, 0, "IGKJ2", 2, "", "AC")), 12);
            Assert.Null(PMFOnRearrangementParameters.MarginalizeOverGenes(read).DRDPMF);
            // Factorised as it is read (C2), it keeps no D tables and writes an empty RD file.
            var unmarginalized = PMFOnRearrangementParameters.Factorize(read);
            Assert.Null(unmarginalized.DPMF);
            // The fourth text, the RD conditionals, is empty.
            Assert.Equal(string.Empty, PMFOnRearrangementParameters.WriteFactors(unmarginalized)[3]);
            var factors = factorFiles(posteriorFile);
            // readFactors turns the empty RD file into an empty D table, not a null one.
            Assert.Empty(factors.RDonDPMF);
            var gslc = new GeneSegmentLibraryCollection(ChainType.Kappa, Species.Homo_sapiens, false);
            var prior = PMFOnRearrangementParameters.Read(file("DemarginalizedPrior.txt", PMFOnRearrangementParameters.Write(GeneSegmentLibraryBuilder.ComputePrior(gslc.GeneSegmentLibraries, factors))));
            // A prior built from factors without D stays without D after a write and a read.
            Assert.Null(prior.DRDPMF);
            Assert.True(prior.Probability(kappa[0]) > 0);

            // Synthesis from that prior draws no D and no VDN.
            var RM = new RecombinationMaker(new GeneSegmentLibraryCollection(ChainType.Kappa, Species.Homo_sapiens, true), prior);
            var random = new RearrangementParameters { VGeneSegmentName = "RANDOM", JGeneSegmentName = "RANDOM", DGeneSegmentName = "RANDOM" };
            // The VDN generator would give GGG, so a VDN length of 0 shows the VDN is never drawn
            // when the prior has no D.
            RM.MakeVDJs(5, random, new NRegionGenerator(new Dictionary<string, double> { { "GGG", 1 } }), new NRegionGenerator(new Dictionary<string, double> { { "", 1 } }));
            Assert.All(RM.Parameters.Values, q => Assert.Equal(("NULL", 0), (q.DGeneSegmentName, q.VDN.Length)));
        }

        [Fact]
        public void LayoutsOfAParseWithoutItsJAndOfReadsStartingAfterTheVsCysteine()
        {
            var gslc = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens);
            var maker = new RecombinationMaker(gslc, GeneSegmentLibraryBuilder.ComputeUniformPrior(gslc.GeneSegmentLibraries));
            var comparer = new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(0.05), new double[] { 2 }), new GapScores(new GapProbabilities()));
            // Sized for reads of up to 400 bases, with the same settings as posterior.
            var pc1 = new ParseController<byte>(400, 0.05, 4.6, 4.6, 4.6, ChainType.Heavy, Species.Homo_sapiens, comparer, false, false);
            var recomb = new Recombinator<byte, byte>(4.6);
            string read = new string(maker.MakeCharSequence(heavy[0]));
            // Parses as C1 parses, then scores with the per-position insertion scores.
            Func<string, ParsedARFactors<byte, byte>> parse = s => pc1.Parse(Converter.ToPolynucleotideByte(new Polynucleotide<char>("s", s.ToCharArray())), ChainType.Heavy);
            // Follows posterior's scoring steps: normFactors are taken before Normalize changes
            // the PMF read.
            Action<string, ParsedARFactors<byte, byte>> score = (s, ar) =>
            {
                Polynucleotide<double[]> forIC = Converter.ToPolynucleotidePMF(Converter.ToPolynucleotideByte(new Polynucleotide<char>("s", s.ToCharArray())));
                double[] normFactors = LikelihoodByteComparer.ScoreArray(forIC);
                Utilities.Normalize(forIC);
                recomb.ComputeLogLikelihood(ar, normFactors, forIC);
            };

            // The read's V and D scored without its J: every base after the D, to the read's end,
            // is a D-J insertion.
            ParsedARFactors<byte, byte> parsed = parse(read);
            // Keeps the V and D alignments and the CDR3 but replaces the J scores with an empty
            // keeper, so no J can be laid out.
            var noJ = new ParsedARFactors<byte, byte> { VScores = parsed.VScores, DScores = parsed.DScores, JScores = new ScoreKeeper<QueryGermlineGenePair<byte, byte>>(), CDR3 = parsed.CDR3 };
            GeneSegment<byte> j = gslc.GeneSegmentLibraries[SegmentType.J].GetGeneSegment("IGHJ4*02");
            // heavy[0] has DJN GGCT and RJ 4, so without a J the bases after the D are GGCT
            // followed by IGHJ4*02 past its P region and its first 4 bases.
            string afterD = "GGCT" + new string(Converter.ToChars(j.Pn.Seq)).Substring(j.PRegionLength + 4);
            // This overload gets only the LogPi scores, so the test checks just the D name and DJN
            // length of the top layout.
            recomb.ComputeLogLikelihood(noJ, NucleotideEncoding<byte>.LogPi);
            Assert.Equal(("IGHD6-13*01", afterD.Length), (recomb.LogLikelihoods.TopItem.DGeneSegmentName, recomb.LogLikelihoods.TopItem.nDJN));
            score(read, noJ);
            // Rescored with the read's own PMFs, the top layout's DJN is exactly those bases.
            Assert.Equal(afterD, new string(Converter.ToChars(recomb.LogLikelihoods.TopItem.DJN)));

            // Reads that start one and two bases into the V's cysteine codon: IGHV1-2's alignments
            // then carry its CDR3 start before their first column.
            read = new string(maker.MakeCharSequence(rp("IGHV1-2*01", 1, "IGHD2-2*01", 1, 2, "IGHJ4*02", 2, "CCTA", "GGC")));
            // Cys2Start of IGHV1-2*01 in V coordinates, equal to the cysteine's index in the made
            // read.
            int cys = gslc.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV1-2*01").Features[GeneFeatures.Cys2Start];
            foreach (int start in new[] { cys + 1, cys + 2 })
            {
                // Starting the read at cys+1 or cys+2 cuts into the cysteine codon.
                parsed = parse(read.Substring(start));
                score(read.Substring(start), parsed);
                // Some V alignment must carry Cys2Start at cys-start, that is -1 or -2, before its
                // first column.
                Assert.Contains(Enumerable.Range(0, parsed.VScores.Count), i => parsed.VScores[i].Item.PolynucleotidePair.Features[GeneFeatures.Cys2Start] == cys - start);
            }
        }

        [Fact]
        public void DemarginalizingRefusesGeneFilesThatLackALibraryGene()
        {
            var factors = factorFiles(file("posterior.txt", PMFOnRearrangementParameters.Write(heavyPosterior.Value)));
            // The gene marginals no longer have IGHV4-34, though the library still has its
            // alleles.
            factors.VPMF.Remove("IGHV4-34");
            var gsl = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens, false).GeneSegmentLibraries;

            var e = Assert.Throws<ArgumentException>(() => GeneSegmentLibraryBuilder.ComputePrior(gsl, factors));
            // The exception's message ends with the missing gene's name.
            Assert.EndsWith("IGHV4-34", e.Message);
        }
    }
}
