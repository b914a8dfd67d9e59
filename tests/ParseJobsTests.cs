using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ARPPLib;
using MMLib3;
using WinARPP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Group B: parsing a collection into RearrangementSummaries.txt (B1), aligning to VH (B2),
    /// and the jobs that read the summary file (B3 statistics, B4 hydrophobicity).
    /// </summary>
    public class ParseJobsTests
    {
        // The window's defaults (mutationProbabilityBox, exclusionThresholdBox).
        const double mu = 0.05, thresh = 4.6;

        static readonly GeneSegmentLibraryCollection heavy = new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens);

        static readonly string[][] made =
        {
            new[] { "s1", "IGHV1-2*01", "IGHD2-2*01", "IGHJ4*02" },
            new[] { "s2", "IGHV1-2*02", "IGHD3-22*01", "IGHJ1*01" },
            new[] { "s3", "IGHV3-23*01", "IGHD6-13*01", "IGHJ3*02" },
            new[] { "s4", "IGHV4-34*01", "IGHD4-17*01", "IGHJ6*02" },
            new[] { "s5", "IGHV1-2*01", "IGHD2-2*01", "IGHJ1*01" },
            new[] { "s6", "IGHV4-34*01", "IGHD3-22*01", "IGHJ4*02" },
        };

        /// <summary>Each made sequence's CDR3: from after the V's cysteine codon to the J's W codon.</summary>
        static readonly Dictionary<string, string> cdr3s = new Dictionary<string, string>();

        static readonly PolynucleotideCollection<char> collection = makeCollection();

        /// <summary>B1's output for the collection, parsed once for the B2-B4 tests.</summary>
        static readonly Lazy<string> summaryFile = new Lazy<string>(() => parseToSummaryFile(collection, 4));

        /// <summary>
        /// RecombinationMaker rearrangements of the human sample library; each DJN is padded so
        /// the CDR3 is in frame.
        /// </summary>
        static PolynucleotideCollection<char> makeCollection()
        {
            var maker = new RecombinationMaker(heavy, GeneSegmentLibraryBuilder.ComputeUniformPrior(heavy.GeneSegmentLibraries));
            var pc = new PolynucleotideCollection<char>() { Name = "made" };
            foreach (string[] m in made)
            {
                GeneSegment<byte> v = heavy.GeneSegmentLibraries[SegmentType.V].GetGeneSegment(m[1]);
                GeneSegment<byte> d = heavy.GeneSegmentLibraries[SegmentType.D].GetGeneSegment(m[2]);
                GeneSegment<byte> j = heavy.GeneSegmentLibraries[SegmentType.J].GetGeneSegment(m[3]);
                int cys = v.Features[GeneFeatures.Cys2Start];
                int length = v.Pn.Seq.Length - 1 - (cys + 3) + 4 + d.Pn.Seq.Length - 3 + 3 + j.Features[GeneFeatures.JInvStart] - 2;
                var rp = new RearrangementParameters
                {
                    VGeneSegmentName = m[1], RV = 1, DGeneSegmentName = m[2], RD1 = 1, RD2 = 2, JGeneSegmentName = m[3], RJ = 2,
                    VDN = Converter.ToPMFs("CCTA".ToCharArray()),
                    DJN = Converter.ToPMFs(("GGC" + "TT".Substring(0, (3 - length % 3) % 3)).ToCharArray())
                };
                string query = new string(maker.MakeCharSequence(rp));
                int w = query.Length - (j.Pn.Seq.Length - j.Features[GeneFeatures.JInvStart]);
                cdr3s[m[0]] = query.Substring(cys + 3, w - cys - 3);
                pc.AddMember(new Polynucleotide<char>(m[0], query.ToCharArray()));
            }
            return pc;
        }

        /// <summary>A ParseController as the window makes one from the run's settings, for queries up to maxLength.</summary>
        static ParseController<byte> controller(int maxLength)
        {
            return new ParseController<byte>(maxLength, mu, thresh, thresh, thresh, ChainType.Heavy, Species.Homo_sapiens,
                new ByteComparerGeneric(new KimuraEvolutionModel(JCEvolutionModel.ProbabilityToDistance(mu), new double[] { 2 }), new GapScores(new GapProbabilities())));
        }

        /// <summary>
        /// B1 as the Parse button runs it with gene usage checked: the collection split as
        /// pc_split splits it, each part parsed on its own thread as parse_by_thread parses it,
        /// the parts merged as ThreadParseCompleted merges them, and the files written as the
        /// OnParseAllcompleted handler writes them.
        /// </summary>
        static string parseToSummaryFile(PolynucleotideCollection<char> pc, int nThreads)
        {
            int chunkSize = pc.Count / nThreads + 1;
            var parts = new List<PolynucleotideCollection<char>>();
            foreach (Polynucleotide<char> p in pc)
            {
                if (parts.Count == 0 || parts[parts.Count - 1].Count == chunkSize)
                    parts.Add(new PolynucleotideCollection<char>() { Name = pc.Name });
                parts[parts.Count - 1].AddMember(p);
            }
            var summaryDict = new Dictionary<string, ARPPSummary>();
            var geneUsage = new StringBuilder();
            var errors = new List<string>();
            var threads = parts.Select(part => new Thread(() =>
            {
                var pc1 = controller(part.MaxLength);
                foreach (Polynucleotide<char> p in part)
                {
                    try
                    {
                        Polynucleotide<byte> charB = Converter.ToPolynucleotideByte(p);
                        ARPPSummary arppsum = ARPPSummary.GetSummary(pc1.Parse(charB, ChainType.Heavy), thresh, false);
                        arppsum.QueryName = charB.Name;
                        lock (summaryDict)
                        {
                            summaryDict.Add(charB.Name, arppsum);
                            geneUsage.Append(charB.Name + "\t" + ClanHelper<byte, byte>.WriteGeneUseageInfo(arppsum.GeneSegmentMarginals) + "\n");
                        }
                    }
                    catch (Exception e)
                    {
                        lock (summaryDict) errors.Add(p.Name + ": " + e.Message);
                    }
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Empty(errors);

            string file = Path.Combine(Directory.CreateTempSubdirectory("ParseJobs").FullName, "RearrangementSummaries.txt");
            using (var sw = File.CreateText(file))
            {
                sw.WriteLine(ARPPSummary.SummaryHeader());
                foreach (ARPPSummary summary in summaryDict.Values)
                    sw.WriteLine(ARPPSummary.ToString(summary));
            }
            using (var sw = File.CreateText(Path.Combine(Path.GetDirectoryName(file), "VDJAlignments.fasta")))
                foreach (ARPPSummary summary in summaryDict.Values)
                    sw.Write(summary.AlignmentFasta);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "GeneUsage.txt"), geneUsage.ToString());
            return file;
        }

        [Fact]
        public void B1_ParsedCollectionReadsBackFromTheSummaryAlignmentAndGeneUsageFiles()
        {
            // Among the made reads, a V-only read and a junk read: both give a V-only summary.
            // In s1Cys, s1's bases from four before the V's cysteine codon to its end are
            // substituted: its V alignment stops short of the cysteine, whose place is carried
            // past the alignment's end.
            var pc = new PolynucleotideCollection<char>() { Name = "made" };
            foreach (Polynucleotide<char> p in collection)
                pc.AddMember(p);
            int cys = heavy.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV1-2*01").Features[GeneFeatures.Cys2Start];
            char[] s1Cys = (char[])collection["s1"].Seq.Clone();
            for (int i = cys - 4; i < cys + 3; i++)
                s1Cys[i] = "ACGT"["ACGT".IndexOf(s1Cys[i]) + 2 & 3];
            pc.AddMember(new Polynucleotide<char>("s1Cys", s1Cys));
            string[] aligned = made.Select(m => m[0]).Append("s1Cys").OrderBy(n => n).ToArray();
            string v = new string(Converter.ToChars(heavy.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV3-23*01").Pn.Seq));
            var random = new Random(3);
            pc.AddMember(new Polynucleotide<char>("vOnly", v.Substring(0, v.Length - 10).ToCharArray()));
            pc.AddMember(new Polynucleotide<char>("junk", Enumerable.Range(0, 300).Select(i => "ACGT"[random.Next(4)]).ToArray()));
            string summaries = parseToSummaryFile(pc, 4);
            string folder = Path.GetDirectoryName(summaries);

            ARPPSummaryCollection sc = ARPPSummaryCollection.Read(summaries);
            Dictionary<string, string> written = File.ReadAllLines(summaries).Skip(1).ToDictionary(l => l.Split('\t')[0]);

            Assert.Equal(made.Length + 3, sc.Count);
            foreach (string[] m in made)
            {
                ARPPSummary s = Enumerable.Range(0, sc.Count).Select(i => sc[i]).Single(x => x.QueryName == m[0]);
                Assert.Equal(m.Skip(1), new[] { s.RearrangPars.VGeneSegmentName, s.RearrangPars.DGeneSegmentName, s.RearrangPars.JGeneSegmentName });
                Assert.Equal(cdr3s[m[0]], s.CDR3);
                Assert.Equal(("C", "C", "W"), (s.AAatCys1, s.AAatCys2, s.AAatTrp));
                // Read gives back every column but the last (MDL).
                Assert.Equal(written[m[0]].Split('\t').Take(29), ARPPSummary.ToString(s).Split('\t').Take(29));
            }
            ARPPSummary cysRow = Enumerable.Range(0, sc.Count).Select(i => sc[i]).Single(x => x.QueryName == "s1Cys");
            Assert.Equal(("IGHJ4*02", cdr3s["s1"]), (cysRow.RearrangPars.JGeneSegmentName, cysRow.CDR3));
            // The D jobs find their columns in it by the header's names.
            Assert.Equal(made.Length + 3, ClonotypeAssigner.ReadCloneSequenceInfo(summaries).Count);

            // A9 trims each aligned read to its V..J, here the whole made read; reads without a
            // V(D)J alignment have no records.
            var trimmed = VDJAlignmentTrimmer.TrimToVJ(Reader.ReadFastaOrdered(Path.Combine(folder, "VDJAlignments.fasta")), ChainType.Heavy);
            Assert.Equal(aligned, trimmed.GetNames().OrderBy(n => n));
            foreach (string[] m in made)
                Assert.Equal(new string(collection[m[0]].Seq), new string(trimmed[m[0]].Seq));

            // The F1 bundle (and F4) read the gene usage, passing over the reads written NULL.
            Writer.WriteFasta(pc, Path.Combine(folder, "made.fasta"));
            File.WriteAllLines(Path.Combine(folder, "bundle.txt"), new[] { Path.Combine(folder, "made.fasta"), "NULL", "NULL", "FLAT", "", "", Path.Combine(folder, "GeneUsage.txt"), "NULL", "NULL" });
            var pb = new PartitionBundle(Species.Homo_sapiens);
            pb.ReadPartitionBundle(Path.Combine(folder, "bundle.txt"));
            Assert.Contains("vOnly\tNULL", File.ReadAllLines(Path.Combine(folder, "GeneUsage.txt")));
            Assert.Equal(aligned, pb.RPPosterior.Keys.OrderBy(n => n));
            foreach (string[] m in made)
                Assert.Equal(1, pb.RPPosterior[m[0]].VMarginals[m[1].Split('*')[0]], 6);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void B2_AlignToVHPairsEachQueryWithItsGermlineV()
        {
            // As alignToVH with the window's ParseController, sized from the collection.
            var pc1 = controller(collection.MaxLength);
            string file = Path.Combine(Directory.CreateTempSubdirectory("ParseJobs").FullName, "TrimmedAndAligned.fasta");
            using (var sw = File.CreateText(file))
                foreach (string[] m in made)
                    sw.Write(Writer.WriteFasta(pc1.AlignToVH(Converter.ToPolynucleotideByte(collection[m[0]]))));

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(4 * made.Length, lines.Length);
            for (int i = 0; i < made.Length; i++)
            {
                Assert.Equal(">" + made[i][0], lines[4 * i]);
                Assert.Equal(">" + made[i][1], lines[4 * i + 2]);
                GeneSegment<byte> gs = heavy.GeneSegmentLibraries[SegmentType.V].GetGeneSegment(made[i][1]);
                string v = new string(Converter.ToChars(gs.Pn.Seq));
                string query = lines[4 * i + 1].Replace("-", "");
                Assert.StartsWith(query, new string(collection[made[i][0]].Seq));
                // The query's V part is the germline V (less its P region) less its last base (RV = 1).
                Assert.StartsWith(v.Substring(0, v.Length - gs.PRegionLength - 1), query);
                Assert.StartsWith(lines[4 * i + 3].Replace("-", ""), v);
            }
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void B3_GeneUsageAndCDR3LengthsCountTheSummaryFileRows()
        {
            ARPPSummaryCollection sc = ARPPSummaryCollection.Read(summaryFile.Value);
            var rows = Enumerable.Range(0, sc.Count).Select(i => sc[i]).ToList();

            // Counted as getSummaryStatsButton_Click counts them: alleles of one gene together.
            var vgenes = rows.GroupBy(s => s.RearrangPars.VGeneSegmentName.Split('*')[0]).ToDictionary(g => g.Key, g => g.Count());
            var jgenes = rows.GroupBy(s => s.RearrangPars.JGeneSegmentName.Split('*')[0]).ToDictionary(g => g.Key, g => g.Count());
            var lengths = rows.GroupBy(s => s.CDR3.Length).ToDictionary(g => g.Key, g => g.Count());

            Assert.Equal(new Dictionary<string, int> { { "IGHV1-2", 3 }, { "IGHV3-23", 1 }, { "IGHV4-34", 2 } }, vgenes);
            Assert.Equal(new Dictionary<string, int> { { "IGHJ4", 2 }, { "IGHJ1", 2 }, { "IGHJ3", 1 }, { "IGHJ6", 1 } }, jgenes);
            Assert.Equal(cdr3s.Values.GroupBy(c => c.Length).ToDictionary(g => g.Key, g => g.Count()), lengths);
        }

        [Fact]
        public void B4_HydrophobicityProfileRunsOverTheCDR3Residues()
        {
            ARPPSummaryCollection sc = ARPPSummaryCollection.Read(summaryFile.Value);
            // Kyte-Doolittle values of the residue before each J's tryptophan.
            var lastResidue = new Dictionary<string, double> { { "IGHJ4*02", -1.3 }, { "IGHJ1*01", -3.2 }, { "IGHJ3*02", 4.5 }, { "IGHJ6*02", 4.2 } };

            for (int i = 0; i < sc.Count; i++)
            {
                string cdr3 = sc[i].CDR3;
                Assert.Equal(0, cdr3.Length % 3);
                double[] profile = PolypeptideProperties.ComputeHydrophobicityProfile(Translator.Translate(cdr3));
                Assert.Equal(cdr3.Length / 3, profile.Length);
                Assert.Equal(1.8, profile[0]); // every V here ends its FR3 with an alanine codon
                Assert.Equal(lastResidue[sc[i].RearrangPars.JGeneSegmentName], profile.Last());
            }
            // A residue the table lacks (lower case) has no value.
            Assert.True(double.IsNaN(PolypeptideProperties.ComputeHydrophobicityProfile("a")[0]));

            // The table reads the same where the decimal separator is a comma: loaded afresh there.
            var context = new System.Runtime.Loader.AssemblyLoadContext("comma", true);
            Type properties = context.LoadFromAssemblyPath(typeof(PolypeptideProperties).Assembly.Location).GetType(typeof(PolypeptideProperties).FullName);
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.Equal(new[] { 1.8, -4.5 }, (double[])properties.GetMethod("ComputeHydrophobicityProfile").Invoke(null, new object[] { "AR" }));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
                context.Unload();
            }
        }

        [Fact]
        public void ReadsEndingBeforeTheJsTryptophanParseToSummariesWithoutACDR3()
        {
            // s1 cut twelve bases after its V's cysteine codon, and s1's V followed by twenty As:
            // the J alignments stop short of the J's tryptophan codon.
            var pc1 = controller(collection.MaxLength);
            int cys = heavy.GeneSegmentLibraries[SegmentType.V].GetGeneSegment("IGHV1-2*01").Features[GeneFeatures.Cys2Start];
            string s1 = new string(collection["s1"].Seq);
            foreach (string read in new[] { s1.Substring(0, cys + 15), s1.Substring(0, cys + 3) + new string('A', 20) })
            {
                ARPPSummary s = ARPPSummary.GetSummary(pc1.Parse(Converter.ToPolynucleotideByte(new Polynucleotide<char>("cut", read.ToCharArray())), ChainType.Heavy), thresh, false);
                Assert.Equal(("IGHV1-2*01", ""), (s.RearrangPars.VGeneSegmentName, s.CDR3));
            }
        }

        [Fact]
        public void SummaryRowsWithoutARearrangementKeepTheHeadersColumns()
        {
            var none = new ARPPSummary { QueryName = "none" };
            var vOnly = new ARPPSummary { QueryName = "vOnly", RearrangPars = new RearrangementParameters { VGeneSegmentName = "IGHV1-2*01" } };
            string file = Path.Combine(Directory.CreateTempSubdirectory("ParseJobs").FullName, "RearrangementSummaries.txt");
            File.WriteAllLines(file, new[] { ARPPSummary.SummaryHeader(), ARPPSummary.ToString(none), ARPPSummary.ToString(vOnly) });

            Assert.All(File.ReadAllLines(file), l => Assert.Equal(30, l.Split('\t').Length));
            ARPPSummaryCollection sc = ARPPSummaryCollection.Read(file);
            Assert.Equal(new[] { "none", "vOnly" }, new[] { sc[0].QueryName, sc[1].QueryName });
            Assert.Equal(new[] { "", "IGHV1-2*01" }, new[] { sc[0].RearrangPars.VGeneSegmentName, sc[1].RearrangPars.VGeneSegmentName });
            Assert.Equal("", sc[1].CDR3);
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
    }
}
