using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;
using MMLib3;

namespace ARPPLib
{
    /// <summary>
    /// A collection of <see cref="GeneSegment{T}"/> objects.
    /// </summary>
    /// <typeparam name="T">A type reflecting the representation scheme of the nucleotides in the underlying 
    /// nucleotide sequences (e.g., the nucleotides of <see cref="GeneSegment{T}.Pn"/> are 
    /// byte-encoded, the type would be byte, while if they were char-encoded, the type would be char).</typeparam>
    public class GeneSegmentLibrary<T>
    {
        //*Fields*********************************************************
        //_(integers, enums, statics, constants)______________
        public int MaxLength = -1;

        //_(references)_______________________________________
        /// <summary>
        /// Array of tree objects that hold <see cref="GeneSegment{T}"/> objects sorted into families 
        /// and genes.
        /// </summary>
        public Dictionary<string, List<GeneSegment<T>>>[] GeneSegmentTree;
        /// <summary>
        /// Dictionary of all <see cref="GeneSegment{T}"/> objects in the library.  Key is the name of the gene segment.
        /// </summary>
        public Dictionary<string, GeneSegment<T>> GeneSegments;

        //*Method*********************************************************
        public GeneSegment<T> GetGeneSegment(string name)
        {
            // Returns null rather than throwing for an unknown name.
            return GeneSegments.ContainsKey(name) ? GeneSegments[name] : null;
        }

        /// <summary>
        /// Names are matched against full segment keys. Only level 1 is filled, as one flat "NULL"
        /// list, so the sub-library's tree has the flattened layout.
        /// </summary>
        public static GeneSegmentLibrary<T> GetSubset(GeneSegmentLibrary<T> library, List<string> genes)
        {
            GeneSegmentLibrary<T> subLib = new GeneSegmentLibrary<T>();
            subLib.GeneSegments = new Dictionary<string, GeneSegment<T>>();

            foreach (var kvp in library.GeneSegments)
            {
                if (genes.Contains(kvp.Key))
                {
                    subLib.GeneSegments.Add(kvp.Key, kvp.Value);
                    // MaxLength starts at -1 and stays at -1 when no names match.
                    if (kvp.Value.Pn.Seq.Length > subLib.MaxLength)
                        subLib.MaxLength = kvp.Value.Pn.Seq.Length;
                }
            }

            // build the tree
            subLib.GeneSegmentTree = new Dictionary<string, List<GeneSegment<T>>>[3];
            subLib.GeneSegmentTree[0] = new Dictionary<string, List<GeneSegment<T>>>();
            subLib.GeneSegmentTree[0].Add("NULL", new List<GeneSegment<T>>());
            subLib.GeneSegmentTree[1] = new Dictionary<string, List<GeneSegment<T>>>();
            subLib.GeneSegmentTree[1].Add("NULL", new List<GeneSegment<T>>());
            subLib.GeneSegmentTree[2] = new Dictionary<string, List<GeneSegment<T>>>();
            foreach (var g in subLib.GeneSegments)
                subLib.GeneSegmentTree[1]["NULL"].Add(g.Value);

            return subLib;
        }
    }

    /// <summary>
    /// A discrete class for classifying nucleotide features of a gene segment.
    /// </summary>
    /// <typeparam name="T">A type reflecting the representation scheme of the nucleotides in the underlying 
    /// nucleotide sequences (e.g., the nucleotides of <see cref="GeneSegment{T}.Pn"/> are 
    /// byte-encoded, the type would be byte, while if they were char-encoded, the type would be char).</typeparam>
    public class GeneSegment<T>
    {

        //*Fields*********************************************************
        //_(strings)__________________________________
        public string FamilyName;
        public string GeneName;
        public string AlleleName;

        public Polynucleotide<T> Pn;

        /// <summary>
        /// A Dictionary containing zero-indexed positional information about the biologically
        /// relevant subsequences of the gene segment.
        /// </summary>
        public Dictionary<GeneFeatures, int> Features;

        public Dictionary<NucleicAcidEnd, bool> Complete;

        public int PRegionLength = 0;

        // Blank Constructor
        public GeneSegment()
        {
            // Complete starts null, so callers must set it before reading it.
            Features = new Dictionary<GeneFeatures,int>();
        }

        /// <summary>
        /// Moves every stored position by the same amount, used after bases are prepended.
        /// </summary>
        public void ShiftFeatures(int shift)
        {
            // Keys are copied first because assigning by key while enumerating the live key
            // collection throws.
            foreach(var gf in Features.Keys.ToArray<GeneFeatures>())
                Features[gf] += shift;
        }
    }
}
