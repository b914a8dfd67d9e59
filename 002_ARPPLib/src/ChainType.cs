/*
 * Shared enumerations for chain, clone, gene-segment type, species and strand end, plus a plain
 * struct pairing an int with a double.
 */
namespace ARPPLib
{
    public enum ChainType {Heavy, Kappa, Lambda}
    
    public enum CloneType { SingleChain, BothChains }

    public enum SegmentType { V, D, J }

    public enum Species {
        Other = 0, Homo_sapiens = 1, Mus_musculus = 2, Macaca_mulatta = 3, Macaca_fascicularis = 4, Mus_mus_balbc = 5
    }

    public enum NucleicAcidEnd { FivePrimed, ThreePrimed }
    
    public struct IntDoublePair
    {
        public int Integer;
        public double Real;
    }
}
