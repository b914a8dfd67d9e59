using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using MMLib3;
using WinARPP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Group A (sequence collections): each job through the library path its handler takes, then
    /// the rules and error paths those jobs rest on.
    /// </summary>
    public class SequenceCollectionJobsTests
    {
        static readonly string dir = Directory.CreateTempSubdirectory("seqjobs").FullName;

        static string file(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        static PolynucleotideCollection<char> coll(params string[] nameSeq)
        {
            var pc = new PolynucleotideCollection<char>();
            for (int i = 0; i < nameSeq.Length; i += 2)
                pc.AddMember(new Polynucleotide<char>(nameSeq[i], nameSeq[i + 1].ToCharArray()));
            return pc;
        }

        static string summaryRow(string name, string v, string j, object cdr3Length)
        {
            var cells = new string[30];
            for (int c = 0; c < 30; c++) cells[c] = "0";
            cells[0] = name; cells[1] = v; cells[5] = "IGHD3-3*01"; cells[9] = j; cells[16] = "TGTGCGAGA"; cells[17] = cdr3Length.ToString();
            return string.Join("\t", cells);
        }

        static string summaryFile(string name, params string[] rows) =>
            file(name, ARPPSummary.SummaryHeader() + "\n" + string.Join("\n", rows) + "\n");

        // A1: removeDuplicates keeps the first of each sequence; button1_Click names it by copies.
        [Fact]
        public void RemoveDuplicates_KeepsOneExemplarPerSequence()
        {
            var pc = Reader.ReadFasta(file("dups.fasta", ">a\nACGT\n>b\nacgt\n>c\nACGX\n"));
            var dict = new Dictionary<Polynucleotide<char>, List<Polynucleotide<char>>>();
            foreach (Polynucleotide<char> s in pc)
            {
                var rep = dict.Keys.FirstOrDefault(k => Utilities.HaveTheSameSequence(s, k));
                if (rep == null) dict.Add(s, new List<Polynucleotide<char>>());
                else dict[rep].Add(s);
            }
            var uniques = new PolynucleotideCollection<char>();
            foreach (var key in dict.Keys)
            {
                key.Name = key.Name + "." + (dict[key].Count + 1);
                uniques.AddMember(key);
            }
            Writer.WriteFasta(uniques, Path.Combine(dir, "dups-uniques.fasta"));
            var back = Reader.ReadFasta(Path.Combine(dir, "dups-uniques.fasta"));
            Assert.Equal(new[] { "a.2", "c.1" }, back.GetNames().OrderBy(n => n));
            // Read upper case, unknown symbols as N; the collection is named after its file.
            Assert.Equal("ACGN", new string(back["c.1"].Seq));
            Assert.Equal("dups-uniques", back.Name);
        }

        // A2: translateCollection translates each member; StopsContent.txt flags a '*'.
        [Fact]
        public void TranslateCollection_FlagsTranslationsWithStops()
        {
            var pc = Reader.ReadFasta(file("tr.fasta", ">s1\natgtaaggcnnagt\n>s2\nATGTGGTTAC\n>s3\nAT\n"));
            var translations = pc.Cast<Polynucleotide<char>>()
                .Select(p => new TBKMath.Polymer { Name = p.Name, Sequence = Translator.Translate(new string(p.Seq)) }).ToList();
            var stops = translations.ToDictionary(p => p.Name, p => p.Sequence.Contains("*") ? "1" : "0");
            Assert.Equal(new[] { "1", "0", "0" }, new[] { stops["s1"], stops["s2"], stops["s3"] });
            // Whole codons from the first base on, through a stop; a codon with N is X.
            Assert.Equal(new[] { "M*GX", "MWL", "" }, translations.Select(p => p.Sequence));
        }

        // A3: RenameSequences renames from the key over a snapshot of the collection.
        [Fact]
        public void RenameSequences_RenamesEveryKeyedMember()
        {
            var pc = coll("s1", "AC", "s2", "GT", "s3", "TT");
            var map = new Dictionary<string, string> { { "s1", "x1" }, { "s2", "x2" } };
            foreach (var p in pc.Cast<Polynucleotide<char>>().ToList())
                if (map.ContainsKey(p.Name)) pc.Rename(p.Name, map[p.Name]);
            Assert.Equal(new[] { "s3", "x1", "x2" }, pc.GetNames().OrderBy(n => n));
            Assert.Equal("GT", new string(pc["x2"].Seq));
        }

        [Fact]
        public void Rename_RefusesTakenAndUnknownNames()
        {
            var pc = coll("a", "AC", "b", "GT");
            Assert.Throws<ArgumentException>(() => pc.Rename("a", "b"));
            Assert.Throws<KeyNotFoundException>(() => pc.Rename("z", "y"));
            pc.Rename("z", "z");
            // A batch is checked whole before any rename: a swap throws and leaves both names.
            Assert.Throws<ArgumentException>(() => pc.Rename(new Dictionary<string, string> { { "a", "b" }, { "b", "a" } }));
            Assert.Equal("AC", new string(pc["a"].Seq));
        }

        // A4: confirmTitlesButton_Click cuts the originals at '.', the renames at 'S', and compares.
        [Fact]
        public void ConfirmTitles_CutsOriginalTitlesAndMatchesSequences()
        {
            var renames = Reader.ReadFasta(file("renamed.fasta", ">Q1S1\nACGT\n>Q2S1\nACGA\n"));
            var oldTitles = Reader.ReadFasta(file("orig.fasta", ">Q1.5\nACGT\n>Q2.7\nACGT\n"));
            foreach (var item in oldTitles.Cast<Polynucleotide<char>>().ToList())
                oldTitles.Rename(item.Name, item.Name.Split('.')[0]);
            var misnamed = renames.Cast<Polynucleotide<char>>()
                .Where(r => new string(r.Seq) != new string(oldTitles[r.Name.Split('S')[0]].Seq)).Select(r => r.Name);
            Assert.Equal(new[] { "Q2S1" }, misnamed);
        }

        // A5: retrieveSequencesButton_Click takes the titles in column 0 of the list.
        [Fact]
        public void RetrieveSequences_TakesListedTitlesFound()
        {
            var table = new TBKMath.Table(file("titles.txt", "r2\nmissing\n"));
            var pc = Reader.ReadFasta(file("all.fasta", ">r1\nACGT\n>r2\nGGCC\n"));
            var subset = new PolynucleotideCollection<char>();
            for (int i = 0; i < table.NRows; i++)
                if (pc.Contains(table.Data[i, 0])) subset.AddMember(pc[table.Data[i, 0]]);
            Writer.WriteFasta(subset, Path.Combine(dir, "titles.fasta"));
            Assert.Equal(">r2\nGGCC\n", File.ReadAllText(Path.Combine(dir, "titles.fasta")).Replace("\r", ""));
        }

        // A6: button8_Click finds the clan's titles in summaries written under SummaryHeader, saves
        // them as a title list (read back as A5 reads one), then takes their sequences.
        [Fact]
        public void Clan_RetrievesTitlesThenSequences()
        {
            string summaries = summaryFile("clanSummary.txt",
                summaryRow("q1", "IGHV1-2*02", "IGHJ4*02", 15),
                summaryRow("q2", "IGHV1-2*04", "IGHJ4*01", 15),
                summaryRow("q3", "IGHV1-2*02", "IGHJ4*02", 12),
                summaryRow("q4", "IGHV3-23*01", "IGHJ4*02", 15),
                summaryRow("q5", "IGHV1-24*01", "IGHJ4*02", 15),
                summaryRow("q6", "IGHV1-2*02", "IGHJ4*02", "No CDR3"));
            var clan = new Clan { VGene = "IGHV1-2", JGene = "IGHJ4", CDR3Length = 15 };
            clan.RetrieveNamesFromRearrangementSummary(summaries);
            Assert.Equal(new[] { "q1", "q2" }, clan.MemberNames);
            // A gene given with its allele must match exactly.
            var exact = new Clan { VGene = "IGHV1-2", JGene = "IGHJ4*02", CDR3Length = 15 };
            exact.RetrieveNamesFromRearrangementSummary(summaries);
            Assert.Equal(new[] { "q1" }, exact.MemberNames);

            string titles = Path.Combine(dir, "clanTitles.txt");
            File.WriteAllLines(titles, clan.MemberNames);
            var table = new TBKMath.Table(titles);
            Assert.Equal(new[] { "q1", "q2" }, Enumerable.Range(0, table.NRows).Select(i => table.Data[i, 0]));

            clan.RetrieveFromSequenceFile(file("clan.fasta", ">q1\nacgt\nAC\n>q3\nGGGG\n"));
            Assert.Equal(new[] { "q1" }, clan.Members.GetNames());
            Assert.Equal("ACGTAC", new string(clan.Members["q1"].Seq));
        }

        // A8: button12_Click collects the queries whose V gene is IGHV4-39*01.
        [Fact]
        public void SummaryCollection_ReadsQueryAndGeneNames()
        {
            var sc = ARPPSummaryCollection.Read(summaryFile("vgene.txt",
                summaryRow("q1", "IGHV4-39*01", "IGHJ4*02", 15),
                summaryRow("q2", "IGHV4-39*02", "IGHJ6*02", 12)));
            Assert.Equal(2, sc.Count);
            var names = Enumerable.Range(0, sc.Count).Where(i => sc[i].RearrangPars.VGeneSegmentName == "IGHV4-39*01").Select(i => sc[i].QueryName);
            Assert.Equal(new[] { "q1" }, names);
            Assert.Equal("IGHJ6*02", sc[1].RearrangPars.JGeneSegmentName);
        }

        // A9: trimToVJ_Click trims each query from the V start to the J end.
        [Fact]
        public void TrimToVJ_CutsQueryFromVStartToJEnd()
        {
            var seqs = Reader.ReadFastaOrdered(file("vdj.fasta",
                ">q1\nTTACGTACGTCC\n>V\n--ACGTAC\n>D\n-----\n>J\n------ACGT\n" +
                ">q2\nACGTAA\n>V\nACG\n>D\n>J\nACGTA\n"));
            // Every record is kept in order, repeated names and one without sequence too.
            Assert.Equal(new[] { "q1", "V", "D", "J", "q2", "V", "D", "J" }, Enumerable.Range(0, seqs.Count).Select(i => seqs[i].Name));
            Assert.Empty(seqs[6].Seq);
            Assert.Equal(12, seqs.MaxLength);
            var trimmed = VDJAlignmentTrimmer.TrimToVJ(seqs, ChainType.Heavy);
            Assert.Equal("ACGTACGT", new string(trimmed["q1"].Seq));
            Assert.Equal("ACGTA", new string(trimmed["q2"].Seq));
            // Named after its input, so trimToVJ_Click writes vdj.trimmed.fasta.
            Assert.Equal("vdj", trimmed.Name);
            Assert.Throws<FormatException>(() => Reader.ReadFastaOrdered(file("bad.fasta", "AC\n>a\nAC\n")));
        }

        // A11: openNTPMFButton_Click writes each record's modal sequence, named after the file.
        [Fact]
        public void NTPMF_GivesModalSequence()
        {
            // Order of the five values: A, G, T, C, gap.
            var pmf = new PolynucleotideCollection<double[]>();
            pmf.AddMember(new Polynucleotide<double[]>("u1", new[]
            {
                new[] { 0.7, 0.1, 0.1, 0.1, 0.0 },
                new[] { 0.0, 0.0, 0.2, 0.8, 0.0 },
                new[] { 0.1, 0.6, 0.1, 0.2, 0.0 },
            }));
            pmf.AddMember(new Polynucleotide<double[]>("UCA", Converter.ToPMFs("ACR-".ToCharArray())));
            pmf.AddMember(new Polynucleotide<double[]>("I1", Converter.ToPMFs("TTGA".ToCharArray())));
            string f = Path.Combine(dir, "uca.txt");
            Writer.WriteNTPMF(f, pmf);
            var read = Reader.ReadNTPMF(f);
            Assert.Equal(3, read.Count);
            Assert.Equal("ACR-", new string(Converter.ToChars(read["UCA"].Seq)));
            Assert.Equal(new double[] { 0.5, 0.5, 0, 0, 0 }, read["UCA"].Seq[2]);
            Assert.Equal("TTGA", new string(Converter.ToChars(read["I1"].Seq)));
            var modal = Converter.GetModalPolynucleotideCharCollection(read);
            Assert.Equal("uca", modal.Name);
            Assert.Equal("ACG", new string(modal["u1"].Seq));
        }

        // A12: pmsButton_Click marks 1 where a base is not consistent with the reference.
        [Fact]
        public void AreConsistent_ComparesAmbiguityCodes()
        {
            var reference = "ACGTR".ToCharArray();
            var query = "AGGTA".ToCharArray();
            var row = reference.Select((r, j) => NucleotideChars.AreConsistent(query[j], r) ? 0 : 1);
            Assert.Equal(new[] { 0, 1, 0, 0, 0 }, row);
            Assert.False(NucleotideChars.AreConsistent('-', 'A'));
            Assert.True(NucleotideChars.AreConsistent('N', 'C'));
            Assert.Throws<ArgumentException>(() => NucleotideChars.AreConsistent('X', 'A'));
        }
    }
}
