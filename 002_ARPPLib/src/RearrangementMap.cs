/*
 * Groups the V, D and J alignment pairs of one rearrangement with a D-J offset.
 */
using MMLib3;

namespace ARPPLib
{
    public class RearrangementMap<T, U>
    {
        public PolynucleotidePair<T, U> VPair;
        public PolynucleotidePair<T, U> DPair;
        public PolynucleotidePair<T, U> JPair;
        public int DJOffset;
    }
}
