/*
 * Mutation records (position, motif, destination character) plus per-string counts returned by
 * motif analysis.
 */
using System.Collections.Generic;

namespace MMLib3
{
    public struct MotifMutation
    {
        public int Position;
        public string Motif;
        public char Destination;
    }
    public struct MotifAnalysisResult
    {
        public List<MotifMutation> Mutations;
        public Dictionary<string, int> Counts;
    }
}
