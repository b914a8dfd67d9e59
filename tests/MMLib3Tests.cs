using System;
using System.IO;
using System.Linq;
using MMLib3;
using Xunit;

namespace Tests
{
    public class MMLib3Tests
    {
        static string tempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        static Polynucleotide<byte> bytes(string name, string seq)
        {
            return new Polynucleotide<byte>(name, Converter.ToBytes(seq.ToCharArray()));
        }

        const string Germline = "GAGGTGCAGCTGGTGGAGTCTGGGGGAGGCTTGGTACAGCCTGGG";

        [Fact]
        public void FastaDuplicateNamesAreDroppedOrExtended()
        {
            string file = tempFile(".fasta");
            File.WriteAllText(file, ">x\nacg\n\n>x\nTTT\n>x\nGGG\n");
            try
            {
                var dropped = Reader.ReadFasta(file);
                Assert.Equal(1, dropped.Count);
                Assert.Equal("ACG", new string(dropped["x"].Seq));

                var kept = Reader.ReadFasta(file, keepDuplicateNames: true);
                Assert.Equal(new[] { "x", "x.1", "x.2" }, kept.GetNames().OrderBy(n => n).ToArray());
                Assert.Equal("GGG", new string(kept["x.2"].Seq));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void FastqWrittenIsReadBackWithQualities()
        {
            var pc = new PolynucleotideCollection<char>();
            pc.AddMember(new Polynucleotide<char>("r1", "ACGT".ToCharArray(), new byte[] { 40, 30, 20, 0 }));
            pc.AddMember(new Polynucleotide<char>("r2", "GG".ToCharArray(), new byte[] { 2, 41 }));
            string file = tempFile(".fastq");
            try
            {
                Writer.WriteFastq(pc, file);
                Assert.StartsWith("@r1\nACGT\n+r1\nI?5!\n", File.ReadAllText(file).Replace("\r", ""));
                var read = Reader.ReadFastq(file);

                Assert.Equal(2, read.Count);
                foreach (var p in pc)
                {
                    Assert.Equal(p.Seq, read[p.Name].Seq);
                    Assert.Equal(p.Qual, read[p.Name].Qual);
                }
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void FastqWithoutPlusLineIsRefused()
        {
            string file = tempFile(".fastq");
            File.WriteAllText(file, "@r1\nACGT\nIIII\n");
            try
            {
                var e = Assert.Throws<Exception>(() => Reader.ReadFastq(file));
                Assert.Contains("IIII", e.Message);
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// A copy with one substitution and one deleted base aligns back onto the germline, column
        /// by column, and the mutations between them are the two that were made.
        /// </summary>
        [Fact]
        public void MutatedCopyAlignsOntoItsGermline()
        {
            char[] m = Germline.ToCharArray();
            m[10] = 'A';                                  // T -> A at germline position 10
            string mutated = new string(m).Remove(26, 1); // germline position 26 deleted
            var query = bytes("read", mutated);
            var reference = bytes("germline", Germline);
            var comparer = new ByteComparerGeneric(new JCEvolutionModel(0.1), query, reference, new GapScores());
            var aligner = new PairwiseAligner<byte, byte>(comparer);

            int[] end = aligner.FillScoreMatrix();
            PolynucleotidePair<byte, byte> pair = aligner.TraceBack(end);

            Assert.Equal(new[] { mutated.Length - 1, Germline.Length - 1 }, end);
            Assert.Equal(Germline.Length, pair.Index.Length);
            Assert.Equal(new[] { 0, 0 }, pair.Index[0]);
            Assert.Equal(new[] { -1, 26 }, pair.Index[26]);
            Assert.Equal(new[] { 26, 27 }, pair.Index[27]);

            MutationList ml = MutationFinder.GetMutations(pair);
            Assert.Equal(2, ml.Mutations.Count);
            Assert.Equal(MutationType.Substitution, ml.Mutations[0].Type);
            Assert.Equal(10, ml.Mutations[0].Position);
            Assert.Equal(MutationType.Deletion, ml.Mutations[1].Type);
            Assert.Equal(26, ml.Mutations[1].Position);
            Assert.Equal(1, ml.TotalSubstitutions);
            Assert.Equal(1, ml.NucleotidesDeleted);
        }

        /// <summary>
        /// The comparers written from their callers align the same way as ByteComparerGeneric: the
        /// byte one as the clan and quasi-allele jobs use it (query and reference set later), the
        /// likelihood one on PMFs as the UCA job does. The inserted base is found as an insertion.
        /// </summary>
        [Fact]
        public void JCComparersAlignAnInsertion()
        {
            string inserted = Germline.Insert(20, "A");
            var indirect = new ByteComparerIndirectJC(0.2, new GapScores());
            var byteAligner = new PairwiseAligner<byte, byte>(indirect);
            byteAligner.SetQuery(bytes("read", inserted));
            byteAligner.SetReference(bytes("germline", Germline));
            var bytePair = byteAligner.TraceBack(byteAligner.FillScoreMatrix());

            var pmfComparer = new LikelihoodPMFComparer(
                new Polynucleotide<double[]>("read", Converter.ToPMFs(inserted.ToCharArray())),
                new Polynucleotide<double[]>("UCA", Converter.ToPMFs(Germline.ToCharArray())), 0.05, new GapScores());
            var pmfAligner = new PairwiseAligner<double[], double[]>(pmfComparer);
            var pmfPair = pmfAligner.TraceBack(pmfAligner.FillScoreMatrix());

            foreach (var pair in new[] { bytePair.Index, pmfPair.Index })
            {
                Assert.Equal(inserted.Length, pair.Length);
                Assert.Equal(1, pair.Count(ij => ij[1] < 0));
                Assert.Equal(new[] { 20, -1 }, pair[20]);
                Assert.Equal(new[] { 0, 0 }, pair[0]);
                Assert.Equal(new[] { inserted.Length - 1, Germline.Length - 1 }, pair[pair.Length - 1]);
            }
            Mutation ins = Assert.Single(MutationFinder.GetMutations(bytePair).Mutations);
            Assert.Equal(MutationType.Insertion, ins.Type);
            Assert.Equal(20, ins.Position);
            Assert.Equal("1\tA", ins.Detail);
        }

        [Fact]
        public void ClusteringJoinsTheClosestPairFirst()
        {
            var pc = new PolynucleotideCollection<double[]>();
            foreach (var (name, seq) in new[] { ("a", "ACGTACGT"), ("b", "ACGTACGA"), ("c", "TTTTGGGG") })
                pc.AddMember(new Polynucleotide<double[]>(name, Converter.ToPMFs(seq.ToCharArray())));

            Tree<bool> root = HierarchicalClusterer.Cluster(pc);

            Assert.Equal("C2", root.Name);
            Tree<bool> c1 = root.Children.Single(t => t.Name == "C1");
            Assert.Equal(new[] { "a", "b" }, c1.Children.Select(t => t.Name).OrderBy(n => n));
            Assert.All(c1.Children, t => Assert.Equal(0.5, t.BranchLength, 10));
        }
    }
}
