/*
 * Reduces an ordered alignment collection, read as consecutive groups of four members, to one
 * sequence per group named after the group's first member.
 */
using ARPPLib;
using MMLib3;
using System.Xml.Serialization;
using System.Numerics;
using TBKMath;
using Troschuetz.Random;

namespace WinARPP
{
    public static class VDJAlignmentTrimmer
    {
        public static PolynucleotideCollection<char> TrimToVJ(PolynucleotideCollectionOrdered<char> pc, ChainType chain)
        {
            var ntpc = new PolynucleotideCollection<char>() { Name = pc.Name };
            // pc.Count must be a multiple of four, or pc[i + 3] runs past the end.
            for (int i = 0; i < pc.Count; i += 4)
            {
                // s becomes the number of leading '-' in the group's second member; e is the last
                // index of the fourth member's sequence.
                var s = 0; for (; pc[i + 1].Seq[s] == '-'; s++) ; //find index of first non-deleted polynucleotide
                var jq = pc[i + 3].Seq;
                var e = jq.Length - 1;
                var nt = new Polynucleotide<char>(pc[i].Name, pc[i].Subsequence(s, e));
                ntpc.AddMember(nt);
            }
            return ntpc;
        }
    }
}
