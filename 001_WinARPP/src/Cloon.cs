/*
 * Plain data holders: a group with a CDR3 of per-position double arrays, gene marginals and
 * members, each member carrying its own CDR3, marginals and Mu.
 */
using System.Collections.Generic;
using ARPPLib;
using MMLib3;

namespace WinARPP
{
    public class Cloon
    {
        public Polynucleotide<double[]> CDR3;
        public ParsedARMarginals GeneMarginals;
        public List<CloonMember> Members;
    }

    public class CloonMember
    {
        public Polynucleotide<double[]> CDR3;
        public ParsedARMarginals GeneMarginals;
        public double Mu;
    }
}
