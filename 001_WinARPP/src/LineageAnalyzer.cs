/*
 * Pairs each member of a lineage with uca, has MutationFinder list the differences between the
 * two, and adds each resulting list to a collection local to the method.
 */
using System.Collections.Generic;
using MMLib3;

namespace WinARPP
{
    internal class LineageAnalyzer
    {
        public void AnalyzeMutations(PolynucleotideCollection<byte> lineage, Polynucleotide<byte> uca)
        {
            List<MutationList> mutationLists = new List<MutationList>();
            PolynucleotidePair<byte, byte> pair;
            MutationList mutations;
            foreach (Polynucleotide<byte> member in lineage)
            {
                pair = new PolynucleotidePair<byte, byte>(member, uca);
                mutations = MutationFinder.GetMutations(pair, 0, 0, 0);
                mutationLists.Add(mutations);
            }
        }
    }
}
