/*
 * Holds a read's gene names, CDR3 profile and mutation rate; two reads are consistent when their
 * genes and CDR3 length match.
 */
using MMLib3;

namespace ARPPLib
{
    public class CloneSequenceInfo
    {
        public string VGene, JGene;
        public Polynucleotide<double[]> CDR3;
        public double Mu;

        public static bool AreConsistent(CloneSequenceInfo csi1, CloneSequenceInfo csi2)
        {
            return csi1.VGene == csi2.VGene && csi1.JGene == csi2.JGene &&
                csi1.CDR3.Seq.Length == csi2.CDR3.Seq.Length;
        }
    }
}
