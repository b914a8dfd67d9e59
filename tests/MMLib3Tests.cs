using System;
using System.IO;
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
        }
    }
}
