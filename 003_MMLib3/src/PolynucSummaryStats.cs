/*
 * Pairs a probability-vector consensus sequence with a mean per-base Hamming distance.
 */
using System.Runtime.CompilerServices;

namespace MMLib3
{
    public struct PolynucSummaryStats
    {
        public Polynucleotide<double[]> Consensus;
        public double MeanHammingDistancePerBase;
    }
}
