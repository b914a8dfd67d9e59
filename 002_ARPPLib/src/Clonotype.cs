using MMLib3;

namespace ARPPLib
{
    /// <summary>
    /// For the naive (no SHM) sequence;
    /// </summary>
    public class Clonotype
    {
        public string VGene;
        public string JGene;
        public Polynucleotide<double[]> CDR3;

        public static bool AreCompatible(Clonotype c1, Clonotype c2)
        {
            // Gene names are compared as exact, case-sensitive strings. Allele suffixes are
            // already stripped when the input is read, so alleles of one gene match.
            if (c1.VGene != c2.VGene || c1.JGene != c2.JGene || c1.CDR3.Seq.Length != c2.CDR3.Seq.Length)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Determines whether two objects refer to the same type of rearrangement, i.e. they have identical V and J regions and identical CDR3 lengths
        /// </summary>
        public static bool AreCompatible(Clonotype c, CloneSequenceInfo r)
        {
            // This is the check placeSequence uses. Only compatible clones are scored, so every Z
            // compares sequences of equal length.
            if (c.VGene != r.VGene || c.JGene != r.JGene || c.CDR3.Seq.Length != r.CDR3.Seq.Length)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Determines if two objects of type CloneSequenceInfo are compatible
        /// </summary>
        public static bool AreCompatible(CloneSequenceInfo c, CloneSequenceInfo r)
        {
            // This duplicates CloneSequenceInfo.AreConsistent. Changing one rule without the other
            // makes grouping and pairwise output disagree.
            if (c.VGene != r.VGene || c.JGene != r.JGene || c.CDR3.Seq.Length != r.CDR3.Seq.Length)
                return false;
            else
                return true;

        }
    }
}
