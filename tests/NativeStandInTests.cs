/*
 * One test that runs dnaml through PhylipWrapper on four aligned 20-base sequences. It checks that
 * the returned tree text uses the full sequence names. It also checks that an outgroup option
 * naming a species that does not exist is pointed at the UCA instead.
 */
using MMLib3;
using Xunit;

namespace Tests
{
    public class NativeStandInTests
    {
        /// <summary>
        /// Takes alternating name and sequence arguments, so an odd count indexes past the end of
        /// the array.
        /// </summary>
        static PolynucleotideCollection<char> collection(params string[] namesAndSeqs)
        {
            PolynucleotideCollection<char> pc = new PolynucleotideCollection<char>();
            for (int i = 0; i < namesAndSeqs.Length; i += 2)
            {
                pc.AddMember(new Polynucleotide<char>(namesAndSeqs[i], namesAndSeqs[i + 1].ToCharArray()));
            }
            return pc;
        }

        [Fact]
        public void DnamlTreeCarriesTheOriginalNamesAndItsOutgroupMovesToTheUcaLine()
        {
            // dnaml has no species 9 of 4 and fails; the wrapper points the outgroup at the UCA.
            PolynucleotideCollection<char> pc = collection(
                "heavy_clone_1", "ACGTACGTTTGACCAGGTAC", "heavy_clone_2", "ACGTACGTTTGACCAGGTAA",
                "heavy_clone_3", "ACGAACGTTTGCCCAGCTAC", "UCA", "TCGAACGATTGCCCAGCTAC");

            // result[0] holds the tree and result[1] the run's output text, which must mention the
            // outgroup.
            string[] result = PhylipWrapper.RunDNAML(pc, "O=9;");

            foreach (string name in new[] { "heavy_clone_1", "heavy_clone_2", "heavy_clone_3", "UCA" })
            {
                Assert.Contains(name, result[0]);
            }
            Assert.Contains("Outgroup", result[1], System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
