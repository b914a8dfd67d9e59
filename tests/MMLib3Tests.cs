using System;
using System.Collections.Generic;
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

            // The list written alone reads back as it was.
            MutationList back = MutationList.FromString(MutationList.ToString(ml));
            Assert.Equal(ml.Mutations.Select(m => m.ToString()), back.Mutations.Select(m => m.ToString()));

            // A comparer made from the pair, or one moved to the same distance, aligns the same way.
            var fromPair = new ByteComparerGeneric(new JCEvolutionModel(0.1), pair, new GapScores());
            var moved = new ByteComparerGeneric(new JCEvolutionModel(0.5), query, reference, new GapScores()) { Distance = 0.1 };
            foreach (var c in new[] { fromPair, moved })
            {
                var again = new PairwiseAligner<byte, byte>(c);
                Assert.Equal(end, again.FillScoreMatrix());
                Assert.Equal(aligner.AlignmentScore, again.AlignmentScore);
            }
        }

        [Fact]
        public void PairsWriteScoreAndCountEveryGapAndTail()
        {
            // Each sequence has one residue after the last aligned column.
            var pair = new PolynucleotidePair<byte, byte>(bytes("q", "AACGTC"), bytes("r", "ACGTG"));
            pair.Index = new[] { new[] { 1, 0 }, new[] { 2, 1 }, new[] { 3, 2 }, new[] { 4, 3 } };
            Assert.Equal(new[] { ">q", "AACGTC", ">r", "-ACGTG" }, Writer.WriteFastaComplete(pair).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));

            // A gap in one sequence right after a gap in the other.
            pair.Index = new[] { new[] { 0, 0 }, new[] { -1, 1 }, new[] { 1, -1 }, new[] { 2, 2 } };
            Assert.Equal(new List<int> { -1, 1 }, pair.CountGaps());

            // Rescored, a deletion opposite a gap in the reference costs nothing.
            var scores = new List<double>();
            foreach (string r in new[] { "ACGTACGT", "ACGT-ACGT" })
            {
                var c = new ByteComparerGeneric(new JCEvolutionModel(0.1), bytes("q", "ACGTACGT"), bytes("r", r), new GapScores());
                var p = new PolynucleotidePair<byte, byte>(c.GetQuery(), c.GetReference());
                p.Index = Enumerable.Range(0, r.Length).Select(k => r.Length == 8 || k < 4 ? new[] { k, k } : new[] { k == 4 ? -1 : k - 1, k }).ToArray();
                scores.Add(new PairwiseAligner<byte, byte>(c).ScoreAlignedPair(c, p));
            }
            Assert.Equal(scores[0], scores[1], 9);
        }

        [Fact]
        public void PMFsAndFastaTextReadAsWritten()
        {
            // Order of the five values: A, G, T, C, gap.
            var pmfs = new NucleotidePMFs();
            Assert.Equal(new[] { 0.0, 0.1, 0.2, 0.3, 0.4 }, pmfs.Complement(new[] { 0.2, 0.3, 0.0, 0.1, 0.4 }));
            Assert.True(pmfs.IsValid(new[] { 0.7, 0.1, 0.1, 0.1, 0.0 }));

            var pc = new PolynucleotideCollection<char>();
            pc.AddMember(new Polynucleotide<char>("s1", "ACGT".ToCharArray()));
            Assert.Equal("ACGT", new string(Reader.ParseFasta(Reader.getFASTA(pc))["s1"].Seq));
            // Clustal Omega has nothing to align in one sequence and fails.
            Assert.ThrowsAny<Exception>(() => ClustalWrapper.RunClustalOmega(pc));
        }

        /// <summary>
        /// Branch lengths doubled from the CDR3 start on give the posteriors of a tree whose
        /// branches are twice as long.
        /// </summary>
        [Fact]
        public void PosteriorsDoubleTheBranchesFromTheCDR3StartAsLikelihoodsDo()
        {
            var seqs = new Dictionary<string, Polynucleotide<byte>> { { "a", bytes("a", "ACGT") }, { "b", bytes("b", "ACTT") }, { "c", bytes("c", "GCGA") } };
            var posteriors = new List<Polynucleotide<double[]>>();
            foreach (var (newick, cdr3S) in new[] { ("((a:0.1,b:0.2)n:0.15,c:0.3)UCA;", 0), ("((a:0.2,b:0.4)n:0.3,c:0.6)UCA;", int.MaxValue) })
            {
                Tree<Polynucleotide<byte>> tree = new TreeBuilder<Polynucleotide<byte>>().BuildTree(newick);
                Tree<Polynucleotide<byte>>.Decorate(tree, seqs);
                tree.Children[0].Contents = new Polynucleotide<byte>("n", 4);
                var inferencer = new TreeInferencer(new JCEvolutionModel(0.1));
                var likelihood = new Dictionary<Tree<Polynucleotide<byte>>, double[][]>();
                inferencer.ComputeLikelihood(tree, ref likelihood, cdr3S);
                var post = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> { { tree, new Polynucleotide<double[]>("UCA", Converter.ToPMFs(seqs["c"].Seq)) } };
                inferencer.ComputePosteriors(tree, likelihood, post);
                posteriors.Add(post[tree.Children[0]]);
            }
            for (int i = 0; i < 4; i++)
                Assert.Equal(posteriors[1].Seq[i], posteriors[0].Seq[i], (x, y) => Math.Abs(x - y) < 1e-12);
        }
    }
}
