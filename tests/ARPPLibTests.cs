using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ARPPLib's file jobs on input made here. The library joins paths with "\\"; on Linux that
    /// is part of a file name, so each test reads back the same joined string it wrote to.
    /// </summary>
    public class ARPPLibTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "arpplib-" + Guid.NewGuid().ToString("N"));
        private readonly string dir;

        public ARPPLibTests()
        {
            dir = Path.Combine(root, "run");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string file(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static PMFOnRearrangementParameters samplePMF()
        {
            var pmf = new PMFOnRearrangementParameters();
            pmf.VRVPMF.Add("IGHV1-2*02", new Dictionary<int, double> { { 0, 0.1 }, { 2, 0.3 } });
            pmf.VRVPMF.Add("IGHV1-2*04", new Dictionary<int, double> { { 0, 0.2 } });
            pmf.VRVPMF.Add("IGHV3-23*01", new Dictionary<int, double> { { 1, 0.0 } });
            pmf.JRJPMF.Add("IGHJ4*02", new Dictionary<int, double> { { 0, 0.6 }, { 3, 0.4 } });
            pmf.DRDPMF.Add("IGHD3-10*01", new Dictionary<int, Dictionary<int, double>>
            {
                { 0, new Dictionary<int, double> { { 1, 0.2 }, { 2, 0.3 } } },
                { 4, new Dictionary<int, double> { { 0, 0.5 } } }
            });
            return pmf;
        }

        private static RearrangementParameters rp(string v, int rv, string d, int rd1, int rd2, string j, int rj)
        {
            return new RearrangementParameters { VGeneSegmentName = v, RV = rv, DGeneSegmentName = d, RD1 = rd1, RD2 = rd2, JGeneSegmentName = j, RJ = rj };
        }

        [Fact]
        public void PMFWriteThenReadGivesTheSameTables()
        {
            string path = file("pmf.txt", PMFOnRearrangementParameters.Write(samplePMF()));
            var read = PMFOnRearrangementParameters.Read(path);

            var original = samplePMF();
            Assert.Equal(original.VRVPMF.Keys, read.VRVPMF.Keys);
            foreach (var v in original.VRVPMF)
                Assert.Equal(v.Value, read.VRVPMF[v.Key]);
            Assert.Equal(original.JRJPMF["IGHJ4*02"], read.JRJPMF["IGHJ4*02"]);
            Assert.Equal(original.DRDPMF["IGHD3-10*01"][0], read.DRDPMF["IGHD3-10*01"][0]);
            Assert.Equal(original.DRDPMF["IGHD3-10*01"][4], read.DRDPMF["IGHD3-10*01"][4]);
            Assert.Equal(0.3 * 0.4 * 0.3, read.Probability(rp("IGHV1-2*02", 2, "IGHD3-10*01", 0, 2, "IGHJ4*02", 3)), 12);
            // With a D table, a D trim pair it lacks makes the event impossible.
            Assert.Equal(0.0, read.Probability(rp("IGHV1-2*02", 2, "IGHD3-10*01", 0, 9, "IGHJ4*02", 3)));
        }

        [Fact]
        public void PMFFileWithoutDRowsReadsAsAModelWithoutD()
        {
            string path = file("kappa.txt", "IGKV1-5*01\t0\t0.25", "IGKV1-5*01\t1\t0.75", "IGKJ1*01\t2\t1");
            var read = PMFOnRearrangementParameters.Read(path);

            Assert.Null(read.DRDPMF);
            Assert.Equal(0.75, read.Probability(rp("IGKV1-5*01", 1, null, 0, 0, "IGKJ1*01", 2)));
            Assert.Equal(0.0, read.Probability(rp("IGKV1-5*01", 1, null, 0, 0, "IGKJ1*01", 0)));
        }

        [Fact]
        public void FactorizeSplitsJointTablesIntoMarginalsAndConditionals()
        {
            string path = file("pmf.txt", PMFOnRearrangementParameters.Write(samplePMF()));
            var f = PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.Read(path));

            Assert.Equal(0.4, f.VPMF["IGHV1-2*02"], 12);
            Assert.Equal(0.25, f.RVonVPMF["IGHV1-2*02"][0], 12);
            Assert.Equal(0.75, f.RVonVPMF["IGHV1-2*02"][2], 12);
            // A segment with no mass gets zero conditionals rather than a division by zero.
            Assert.Equal(0.0, f.RVonVPMF["IGHV3-23*01"][1]);
            Assert.Equal(1.0, f.JPMF["IGHJ4*02"], 12);
            // The D conditional is normalised over (RD1, RD2) jointly.
            Assert.Equal(1.0, f.DPMF["IGHD3-10*01"], 12);
            Assert.Equal(0.3, f.RDonDPMF["IGHD3-10*01"][0][2], 12);
            Assert.Equal(0.5, f.RDonDPMF["IGHD3-10*01"][4][0], 12);

            string[] text = PMFOnRearrangementParameters.WriteFactors(f);
            Assert.Equal(4, text.Length);
            Assert.Contains("IGHV1-2*02\t0.4", text[0].Split(Environment.NewLine));
            Assert.Contains("IGHJ4*02\t3\t0.4", text[2].Split(Environment.NewLine));
            Assert.Contains("IGHD3-10*01\t4\t0\t0.5", text[3].Split(Environment.NewLine));

            var noD = PMFOnRearrangementParameters.Factorize(PMFOnRearrangementParameters.Read(file("k.txt", "IGKV1-5*01\t0\t1", "IGKJ1*01\t0\t1")));
            Assert.Null(noD.DPMF);
            Assert.Equal(string.Empty, PMFOnRearrangementParameters.WriteFactors(noD)[3]);
        }

        [Fact]
        public void MarginalizingSumsAllelesAndGenesKeepingTheMass()
        {
            var alleles = PMFOnRearrangementParameters.MarginalizeOverAlleles(samplePMF());
            Assert.Equal(new[] { "IGHV1-2", "IGHV3-23" }, alleles.VRVPMF.Keys.OrderBy(k => k));
            Assert.Equal(0.3, alleles.VRVPMF["IGHV1-2"][0], 12);
            Assert.Equal(0.3, alleles.VRVPMF["IGHV1-2"][2], 12);
            Assert.Equal(0.5, alleles.DRDPMF["IGHD3-10"][0].Values.Sum(), 12);

            var genes = PMFOnRearrangementParameters.MarginalizeOverGenes(samplePMF());
            Assert.Equal(new[] { "IGHV" }, genes.VRVPMF.Keys);
            Assert.Equal(0.6, genes.VRVPMF["IGHV"].Values.Sum(), 12);
            // The collapsed names still carry the segment letter at index 3, so the result
            // written out reads back into the same tables.
            var back = PMFOnRearrangementParameters.Read(file("genes.txt", PMFOnRearrangementParameters.Write(genes)));
            Assert.Equal(genes.VRVPMF["IGHV"], back.VRVPMF["IGHV"]);
            Assert.Equal(genes.JRJPMF["IGHJ"], back.JRJPMF["IGHJ"]);
            Assert.Equal(genes.DRDPMF["IGHD"][4], back.DRDPMF["IGHD"][4]);
        }

        [Fact]
        public void NRegionGeneratorDrawsOnlyTheGivenRegionsInProportionToTheirWeights()
        {
            var gen = new NRegionGenerator(new Dictionary<string, double> { { "A", 1 }, { "CC", 3 }, { "GGG", 0 } });
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < 4000; i++)
            {
                string s = gen.Next();
                counts[s] = counts.TryGetValue(s, out int c) ? c + 1 : 1;
            }

            Assert.Equal(new[] { "A", "CC" }, counts.Keys.OrderBy(k => k));
            // Expected 3000 of 4000, standard deviation about 27.
            Assert.InRange(counts["CC"], 2850, 3150);
        }

        private const string summaryHeader = "READID\tVGene\tJGene\tCDR3\tCDR3Length\t#VHBases\t#VHSubstitutions";

        [Fact]
        public void ClonotypeAssignerGroupsReadsByGenesLengthAndCDR3Similarity()
        {
            string summary = file("sample.txt", summaryHeader,
                "r1\tIGHV1-2*02\tIGHJ4*02\tTGTGCGAGAGATTACTGG\t18\t290\t14",
                "r2\tIGHV1-2*04\tIGHJ4*01\tTGTGCGAGAGATTACTGG\t18\t290\t14",
                "r3\tIGHV1-2*02\tIGHJ4*02\tTGTGCGAGGGATTACTGG\t18\t290\t14",
                "r4\tIGHV1-2*02\tIGHJ4*02\tACACATCTCTACGGCACC\t18\t290\t14",
                "r5\tIGHV1-2*02\tIGHJ6*02\tTGTGCGAGAGATTACTGG\t18\t290\t14",
                "r6\tIGHV1-2*02\tIGHJ4*02\tNo CDR3\t0\t290\t14",
                "r7\tIGHV1-2*02\tIGHJ4*02\tTGT!CGA\t7\t290\t14");

            var ca = new ClonotypeAssigner();
            ca.ReadSummary(summary);
            ca.MakeAssignments();
            ca.Write(dir);

            // "No CDR3" rows are skipped on reading, unconvertible CDR3s are cleaned away.
            Assert.Equal(6, ca.RawCount);
            Assert.Equal(5, ca.Count);
            string[] clonotypes = File.ReadAllLines(dir + "\\sampleClonotypes.txt");
            Assert.Equal(ca.ClonotypeHeader, clonotypes[0]);
            Assert.Equal(4, clonotypes.Length);
            string[] first = clonotypes[1].Split('\t');
            Assert.Equal(new[] { "0", "IGHV1-2", "IGHJ4", "TGTGCGAGAGATTACTGG", "18" }, first.Take(5));
            Assert.Equal("3", first[6]);
            Assert.Equal(0.05, double.Parse(first[7]), 12);
            Assert.StartsWith("1\tIGHV1-2\tIGHJ4\tACACATCTCTACGGCACC\t", clonotypes[2]);
            Assert.StartsWith("2\tIGHV1-2\tIGHJ6\t", clonotypes[3]);

            var assigned = File.ReadAllLines(dir + "\\sampleCloneAssignments.txt").Skip(1)
                .Select(l => l.Split('\t')).ToDictionary(f => f[0], f => f);
            Assert.Equal(new[] { "0", "0", "0", "1", "2" }, new[] { "r1", "r2", "r3", "r4", "r5" }.Select(r => assigned[r][1]));
            // The one-base difference of r3 shows in its expected mismatch count against the consensus.
            Assert.True(double.Parse(assigned["r3"][4]) > double.Parse(assigned["r2"][4]) + 0.5);
        }

        private const string clonotypeHeader = "CloneID\tVGene\tJGene\tCDR3\tCDR3Length\tS-Index\t#Members\tMeanMuFreq";

        [Fact]
        public void CloneMatcherPairsEachCloneWithItsClosestCompatibleClone()
        {
            string small = file("small.txt", clonotypeHeader,
                "0\tIGHV1-2*02\tIGHJ4*02\tTGTGCGAGAGATTACTGG\t18\t17\t3\t0.05",
                "1\tIGHV3-23\tIGHJ6\tTGTGCGAAA\t9\t8\t1\t0.05");
            string large = file("large.txt", clonotypeHeader,
                "5\tIGHV1-2\tIGHJ4\tACACATCTCTACGGCACC\t18\t17\t2\t0.05",
                "6\tIGHV1-2*04\tIGHJ4\tTGTGCGAGGGATTACTGG\t18\t17\t2\t0.05",
                "7\tIGHV3-23\tIGHJ6\tTGTGCGAAAAAA\t12\t11\t1\t0.05");

            var matcher = new CloneMatcher();
            matcher.ReadClonotypeFile(small, 1);
            matcher.ReadClonotypeFile(large, 2);
            Dictionary<int, IntDoublePair> matches = matcher.SeekMatches();

            Assert.Equal(new[] { 0, 1 }, matches.Keys);
            Assert.Equal(6, matches[0].Integer);
            Assert.True(matches[0].Real > 0);
            // No clone of the second set has clone 1's genes and CDR3 length.
            Assert.Equal(-1, matches[1].Integer);
            Assert.Equal(double.NegativeInfinity, matches[1].Real);
        }

        [Fact]
        public void FileManagerSetOutputFilesMakesTheRunFolderAndNamesItsFiles()
        {
            var fm = new FileManager { OutputDirectory = dir };
            fm.SetOutputFiles("run1");

            string run = dir + @"\run1";
            Assert.True(Directory.Exists(run));
            Assert.Equal(run + @"\RearrangementSummaries.txt", fm.SummaryFile);
            Assert.Equal(run + @"\ErrorLog.txt", fm.ErrorLogFile);
        }
    }
}
