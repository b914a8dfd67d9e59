/*
 * Plain struct holding a name, branch length and children Newick string.
 */
using System.Runtime.CompilerServices;

namespace MMLib3
{
    public struct NodeInfo
    {
        public string ChildrenNewick;
        public string Name;
        public double BranchLength;
    }
}
