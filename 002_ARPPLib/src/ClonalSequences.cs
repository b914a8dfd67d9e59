/*
 * Pairs one clonotype with its polynucleotide collection as a plain value struct.
 */
using MMLib3;

namespace ARPPLib
{
    public struct ClonalSequences
    {
        public Clonotype Clonotype;
        public PolynucleotideCollection<byte> Polynucleotides;
    }
}
