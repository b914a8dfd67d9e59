/*
 * Builds byte-encoded gene segment libraries from char sequences plus a feature table, then
 * derives prior probability tables over recombination points from them. ReadFeatures turns a table
 * stream into a GeneSegmentInfo, which MakeByteLibrary matches to each sequence by name.
 * MakeByteLibrary pads V and J segments on their complete end and D segments on both ends with six
 * mirrored P-nucleotides, shifts feature indices to match, files each segment into a three-level
 * tree and indexes them all by name. The uniform-prior methods give each gene an equal share,
 * split evenly over its alleles and their admissible cut positions, while ComputePrior scales a
 * supplied position PMF by per-gene probabilities. Position keys are offsets counted from the
 * First or Last feature, so P-region bases get negative keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TBKMath;
using MMLib3;
using ARPPLib;
namespace ARPPLib
{
    /// <summary>
    /// Provides methods for constructing <see cref="GeneSegmentLibrary{T}"/> objects.
    /// </summary>
    public static class GeneSegmentLibraryBuilder
    {
        //*Declarations***************************************************
        private static int maxPRegionLength = 6;
        private static NucleotideBytes nucBytes = new NucleotideBytes();
        /// <summary>
        /// Supplies the complement of each base when appendPNucleotides builds P-regions.
        /// </summary>
        private static NucleotideChars nucChars = new NucleotideChars();
        private static NucleotidePMFs pmfChars = new NucleotidePMFs();

        //*Methods********************************************************
        public static void Flatten(GeneSegmentLibrary<byte> gsl)
        {
            // Rebuilds the tree as a single flat family: level 0 keeps an empty "NULL" list, every
            // segment from the old levels 1 and 2 goes into the level-1 "NULL" list, and level 2
            // is left empty.
            Dictionary<string, List<GeneSegment<byte>>>[] tree = new Dictionary<string, List<GeneSegment<byte>>>[3];
            tree[0] = new Dictionary<string, List<GeneSegment<byte>>>();
            tree[0].Add("NULL", new List<GeneSegment<byte>>());
            tree[1] = new Dictionary<string, List<GeneSegment<byte>>>();
            tree[1].Add("NULL", new List<GeneSegment<byte>>());
            // Starting at 1 means segments held in the old level-0 list are not copied into the
            // new tree.
            for (int i = 1; i < 3; i++)
            {
                foreach (var pair in gsl.GeneSegmentTree[i])
                {
                    foreach (GeneSegment<byte> gs in pair.Value)
                    {
                        tree[1]["NULL"].Add(gs);
                    }
                }
            }

            tree[2] = new Dictionary<string, List<GeneSegment<byte>>>();
            // Only the tree is replaced; GeneSegments and MaxLength keep the values they had
            // before the call.
            gsl.GeneSegmentTree = tree;
        }

        /// <summary>
        /// Makes a <see cref="GeneSegmentLibrary{T}"/> from a given <see cref="PolynucleotideCollection{T}"/>
        /// of nucleotide sequences, a <see cref="GeneSegmentInfo"/> object containing information about the
        /// feature locations <see cref="SegmentType"/>.
        /// </summary>
        /// <param name="sequences">A <see cref="PolynucleotideCollection{T}"/> containing nucleotide sequences.</param>
        /// <param name="gsInfo">A <see cref="GeneSegmentInfo"/> object containing information about the feature 
        /// locations.</param>
        /// <param name="segment">A <see cref="SegmentType"/> indicating what kind of gene segment library to make.</param>
        /// <returns>Returns a <see cref="GeneSegmentLibrary{T}"/> containing the gene segments specified by the 
        /// given nucleotide sequences and GeneSegmentInfo.</returns>
        public static GeneSegmentLibrary<byte> MakeByteLibrary(PolynucleotideCollection<char> sequences, GeneSegmentInfo gsInfo, SegmentType segment, bool completeOnly=false)
        {
            // Null or empty input is rejected up front; the library can still end up empty if
            // every sequence is skipped below.
            if (sequences == null || sequences.Count == 0)
                throw new Exception("Attempted to initialize gene segment library with null or empty sequence collection.");

            GeneSegmentLibrary<byte> gsl = new GeneSegmentLibrary<byte>();

            Dictionary<string, int> geneSegFamilyCounts = new Dictionary<string,int>();

            // Level 0 starts with one "NULL" list for top-level segments; levels 1 and 2 get lists
            // keyed by parent name, or by the D segment's own name, as segments arrive.
            gsl.GeneSegmentTree = new Dictionary<string, List<GeneSegment<byte>>>[3];
            gsl.GeneSegmentTree[0] = new Dictionary<string, List<GeneSegment<byte>>>();
            gsl.GeneSegmentTree[0].Add("NULL", new List<GeneSegment<byte>>());
            gsl.GeneSegmentTree[1] = new Dictionary<string, List<GeneSegment<byte>>>();
            gsl.GeneSegmentTree[2] = new Dictionary<string, List<GeneSegment<byte>>>();

            string[] nameFields;
            foreach (Polynucleotide<char> sequence in sequences)
            {
                // Splits the name into family, variant and allele, which fill the segment's name
                // fields further down.
                nameFields = ParseName(sequence.Name);
                GeneSegment<byte> gs = new GeneSegment<byte>();
                // D segments take no features, completeness, level or parent from gsInfo; their
                // features are built from the sequence alone further down.
                if (segment != SegmentType.D)
                {
                    if (!gsInfo.FeaturesList.ContainsKey(sequence.Name))
                        throw new KeyNotFoundException("No features for "+sequence.Name+" were found.");
                    // The dictionary stored in gsInfo is assigned by reference, so the Last and
                    // First entries below are added to gsInfo's own data; Dictionary.Add throws if
                    // either key is already there.
                    gs.Features = gsInfo.FeaturesList[sequence.Name];
                    // Last is the last index of the unpadded sequence and First is 0, so
                    // both are set before any P-nucleotide shift.
                    gs.Features.Add(GeneFeatures.Last, sequence.Seq.Length - 1);
                    gs.Features.Add(GeneFeatures.First, 0);
                    if (!gsInfo.CompletenessList.ContainsKey(sequence.Name))
                        throw new KeyNotFoundException("No end completeness statuses for " + sequence.Name + " were found.");
                    gs.Complete = gsInfo.CompletenessList[sequence.Name];
                }
                // With completeOnly set, a segment is kept only when both its 3' and 5' ends are
                // marked complete; otherwise every segment that passes the per-type checks is
                // kept.
                if (!completeOnly || (gs.Complete[NucleicAcidEnd.ThreePrimed] && gs.Complete[NucleicAcidEnd.FivePrimed]))
                {
                    if (segment == SegmentType.V)
                    {
                        // A V without Cys2Start is left out; later sequences are still read.
                        if (!gs.Features.ContainsKey(GeneFeatures.Cys2Start))
                            continue;
                        // Completeness is read again from gsInfo here; its 3' flag decides whether
                        // a P-region is appended.
                        gs.Complete = gsInfo.CompletenessList[sequence.Name];
                        if (gs.Complete[NucleicAcidEnd.ThreePrimed])
                        {
                            // Padding the 3' end leaves every existing index valid, so V features
                            // are not shifted. Because Seq is passed by ref, the sequence object
                            // in the input collection now holds the longer array.
                            appendPNucleotides(ref sequence.Seq, NucleicAcidEnd.ThreePrimed);
                            gs.PRegionLength = maxPRegionLength;
                        }
                        else
                        {
                            gs.PRegionLength = 0;
                        }
                    }
                    else if (segment == SegmentType.J) // segment = SegmentType.J
                    {
                        // A J without JInvStart is left out; the uniform J prior reads that
                        // feature for every J that is kept.
                        if (!gs.Features.ContainsKey(GeneFeatures.JInvStart))
                            continue;
                        if (gs.Complete[NucleicAcidEnd.FivePrimed])
                        {
                            // J segments get their P-region on the 5' end, which pushes every
                            // feature right by maxPRegionLength. For example JInvStart 30 becomes
                            // 36.
                            appendPNucleotides(ref sequence.Seq, NucleicAcidEnd.FivePrimed);
                            gs.PRegionLength = maxPRegionLength;
                            gs.ShiftFeatures(maxPRegionLength);
                        }
                    }
                    else
                    {
                        // D segments get P-regions on both ends; Last is taken before padding,
                        // so after the shift it points to the last original base.
                        gs.Features = new Dictionary<GeneFeatures, int>();
                        gs.Features.Add(GeneFeatures.Last, sequence.Seq.Length - 1);
                        gs.Features.Add(GeneFeatures.First, 0);
                        appendPNucleotides(ref sequence.Seq, NucleicAcidEnd.ThreePrimed);
                        gs.PRegionLength = maxPRegionLength;
                        appendPNucleotides(ref sequence.Seq, NucleicAcidEnd.FivePrimed);
                        // For a 10-base D the padded length is 22, and First and Last move from 0
                        // and 9 to 6 and 15.
                        gs.ShiftFeatures(maxPRegionLength);
                        // D segments end with an empty completeness map, which has no entry for
                        // either end.
                        gs.Complete = new Dictionary<NucleicAcidEnd, bool>();
                    }

                    // Conversion happens after padding, so Pn and its length include any P-region.
                    gs.Pn = Converter.ToPolynucleotideByte(sequence);
                    gs.FamilyName = nameFields[0];
                    gs.GeneName = nameFields[1];
                    // An empty allele field leaves AlleleName null.
                    if (nameFields[2]!=string.Empty)
                        gs.AlleleName = nameFields[2];
                    if (segment != SegmentType.D)
                    {
                        // Placement follows the Level column: 0 goes to the shared "NULL" list, 1
                        // goes under the parent name at level 1, and any other value goes under
                        // the parent name at level 2. LevelsList and ParentList throw
                        // KeyNotFoundException for a name missing from the table.
                        if (gsInfo.LevelsList[sequence.Name] == 0)
                            gsl.GeneSegmentTree[0]["NULL"].Add(gs);
                        else if (gsInfo.LevelsList[sequence.Name] == 1)
                        {
                            if (!gsl.GeneSegmentTree[1].ContainsKey(gsInfo.ParentList[sequence.Name]))
                                gsl.GeneSegmentTree[1].Add(gsInfo.ParentList[sequence.Name],new List<GeneSegment<byte>>());
                            gsl.GeneSegmentTree[1][gsInfo.ParentList[sequence.Name]].Add(gs);
                        }
                        else // level 2
                        {
                            if (!gsl.GeneSegmentTree[2].ContainsKey(gsInfo.ParentList[sequence.Name]))
                                gsl.GeneSegmentTree[2].Add(gsInfo.ParentList[sequence.Name], new List<GeneSegment<byte>>());
                            gsl.GeneSegmentTree[2][gsInfo.ParentList[sequence.Name]].Add(gs);
                        }
                    }
                    else
                    {
                        // Each D is its own level-1 family, keyed by its sequence name.
                        if (!gsl.GeneSegmentTree[1].ContainsKey(sequence.Name))
                            gsl.GeneSegmentTree[1].Add(sequence.Name, new List<GeneSegment<byte>>());
                        gsl.GeneSegmentTree[1][sequence.Name].Add(gs);
                    }
                }
            }
            // MaxLength is the longest padded sequence among level-0 segments, level-1 segments,
            // and level-2 children filed under a level-1 segment's Pn.Name; level-2 lists keyed by
            // any other parent are not measured.
            gsl.MaxLength = 0;
            foreach (GeneSegment<byte> gs in gsl.GeneSegmentTree[0]["NULL"])
            {
                if (gs.Pn.Seq.Length > gsl.MaxLength)
                    gsl.MaxLength = gs.Pn.Seq.Length;
            }
            foreach (List<GeneSegment<byte>> gsFamily in gsl.GeneSegmentTree[1].Values)
            {
                foreach (GeneSegment<byte> gs in gsFamily)
                {
                    if (gs.Pn.Seq.Length > gsl.MaxLength)
                        gsl.MaxLength = gs.Pn.Seq.Length;
                    if (gsl.GeneSegmentTree[2].ContainsKey(gs.Pn.Name))
                    {
                        foreach (GeneSegment<byte> child in gsl.GeneSegmentTree[2][gs.Pn.Name])
                            if (child.Pn.Seq.Length > gsl.MaxLength)
                                gsl.MaxLength = child.Pn.Seq.Length;
                    }
                }
            }
            // Every segment at every level is indexed by its Pn.Name; a repeated name makes
            // Dictionary.Add throw ArgumentException.
            gsl.GeneSegments = new Dictionary<string, GeneSegment<byte>>();
            foreach (Dictionary<string, List<GeneSegment<byte>>> dict in gsl.GeneSegmentTree)
            {
                foreach (List<GeneSegment<byte>> gsList in dict.Values)
                {
                    foreach (GeneSegment<byte> gs in gsList)
                    {
                        gsl.GeneSegments.Add(gs.Pn.Name, gs);
                    }
                }
            }
            return gsl;
        }

        /// <summary>
        /// Appends the properly complemented nucleotides. Should never initially get called for a 
        /// reference allele, only to check whether additional nucleotides are necessary.
        /// </summary>
        /// <param name="seq"></param>
        /// <param name="end"></param>
        private static void appendPNucleotides(ref char[] seq, NucleicAcidEnd end)
        {
            // Both ends mirror maxPRegionLength bases taken from the sequence, so anything shorter
            // than that is refused.
            if (maxPRegionLength > seq.Length)
                throw new ArgumentException("The gene segment is too short to append P-Nucleotides.");
            // A new array is always allocated and handed back through ref, so the caller's
            // reference is replaced.
            char[] buffer = new char[seq.Length + maxPRegionLength];
            int len = seq.Length;

            if (end == NucleicAcidEnd.ThreePrimed)
            {
                seq.CopyTo(buffer, 0);
                // Base len+p is the complement of base len-1-p, so the tail is the last six bases
                // reversed and complemented; with len 10, index 10 mirrors index 9 and index 15
                // mirrors index 4.
                for (int pNuc = 0; pNuc < maxPRegionLength; pNuc++)
                    buffer[len + pNuc] = nucChars.Complement(buffer[len - pNuc - 1]);
                seq = buffer;
            }
            else // end == NucleicAcidEnd.FivePrimed
            {
                // The original bases start at index maxPRegionLength, leaving slots 0 to 5 free
                // for the prefix.
                seq.CopyTo(buffer, maxPRegionLength);
                // Slot p takes the complement of slot 11-p, which holds original base 5-p; slot 5
                // mirrors original base 0 and slot 0 mirrors base 5, reversing the first six bases
                // across the junction.
                for (int pNuc = 0; pNuc < maxPRegionLength; pNuc++)
                    buffer[pNuc] = nucChars.Complement(buffer[2 * maxPRegionLength - pNuc - 1]);
                seq = buffer;
            }
        }

        /// <summary>
        /// Reads gene segment features from a stream.
        /// </summary>
        /// <param name="stream">A <see cref="Stream"/> to the gene segment file.</param>
        /// <returns>A <see cref="GeneSegmentInfo"/> object containing the feature information within the specified stream.</returns>
        public static GeneSegmentInfo ReadFeatures(Stream stream)
        {
            // Row 0 of the table is read as headers, and column 0 of each later row as the
            // sequence name.
            Table data = new Table(stream);

            // Map fields for future reference
            // By COLUMN NAME (which is more robust than number for a user-generated file)
            Dictionary<string, int> fieldMap = new Dictionary<string, int>();
            // Go through the first (0) row of data and associate Column Names (string) to column number (int)
            for (int col = 1; col < data.NColumns; col++)
                fieldMap.Add(data.Data[0, col].Trim(), col);

            // Four maps keyed by the trimmed sequence name; a name appearing twice makes Add
            // throw.
            Dictionary<string, int> levelsList = new Dictionary<string, int>();
            Dictionary<string, Dictionary<GeneFeatures, int>> featuresList = new Dictionary<string, Dictionary<GeneFeatures, int>>();
            Dictionary<string, Dictionary<NucleicAcidEnd, bool>> completenessList = new Dictionary<string, Dictionary<NucleicAcidEnd, bool>>();
            Dictionary<string, string> parentList = new Dictionary<string, string>();

            // Read in gene features
            // Start at positive 1 to avoid any header row
            for (int row = 1; row < data.NRows; row++)
            {
                // Feature columns are optional: each GeneFeatures value is read only if a header
                // with exactly its enum name exists.
                Dictionary<GeneFeatures, int> features = new Dictionary<GeneFeatures, int>();

                // Read in gene features (if they exist)
                foreach (int feat in Enum.GetValues(typeof(GeneFeatures)))
                {
                    string f = Enum.GetName(typeof(GeneFeatures), feat);
                    // File positions are one-based and stored zero-based, so a value of 105
                    // becomes index 104; int.Parse throws on blank or non-numeric cells.
                    if(fieldMap.ContainsKey(f))
                        features.Add((GeneFeatures)feat, (int.Parse(data.Data[row, fieldMap[f]]) - 1));
                }
                featuresList.Add(data.Data[row, 0].Trim(), features);

                // Read in end-completeness of genes
                Dictionary<NucleicAcidEnd, bool> completeness = new Dictionary<NucleicAcidEnd, bool>();
                // End completeness is read the same way, from columns named after NucleicAcidEnd
                // values, using bool.Parse, which accepts True or False in any letter case.
                foreach (int end in Enum.GetValues(typeof(NucleicAcidEnd)))
                {
                    string e = Enum.GetName(typeof(NucleicAcidEnd), end);
                    if (fieldMap.ContainsKey(e))
                        completeness.Add((NucleicAcidEnd)end, bool.Parse(data.Data[row, fieldMap[e]]));
                }
                completenessList.Add(data.Data[row, 0].Trim(), completeness);

                // The Level and Parent columns are required; a missing header throws
                // KeyNotFoundException. The parent value is stored untrimmed, unlike the name used
                // as key.
                levelsList.Add(data.Data[row,0].Trim(), int.Parse(data.Data[row,fieldMap["Level"]]));
                parentList.Add(data.Data[row, 0].Trim(), data.Data[row, fieldMap["Parent"]]);
            }

            return new GeneSegmentInfo(featuresList, completenessList, levelsList, parentList);
        }

        /// <summary>
        /// Example: IGHV1-2*01 gives family IGHV1, variant 2 and allele 01. Missing parts come back
        /// as empty strings, so the array always has three entries.
        /// </summary>
        public static string[] ParseName(string alleleName)
        {
            // Test if an allele number exists ("*" separated)
            var splitName = alleleName.Split('*');
            string allele = string.Empty;
            // Only the text right after the first '*' is kept; anything after a second '*' is
            // dropped.
            if (splitName.Length > 1)
                allele = splitName[1];

            string variant = String.Empty;
            // Test if a gene variant exists ("-" separated)
            splitName = splitName[0].Split('-');
            // Likewise, only the text between the first and second '-' becomes the variant.
            if (splitName.Length > 1)
                variant = splitName[1];

            string family = splitName[0];
            return new string[] { family, variant, allele };
        }

        /// <summary>
        /// V and J libraries must be present, since the dictionary indexer throws otherwise; D is
        /// optional and its table is null when absent.
        /// </summary>
        public static PMFOnRearrangementParameters ComputeUniformPrior(Dictionary<SegmentType,GeneSegmentLibrary<byte>> gsl)
        {
            var pmfs = new PMFOnRearrangementParameters();
            pmfs.VRVPMF = ComputeUniformPriorVorJ(gsl[SegmentType.V], SegmentType.V);
            pmfs.JRJPMF = ComputeUniformPriorVorJ(gsl[SegmentType.J], SegmentType.J);
            if (gsl.ContainsKey(SegmentType.D))
                pmfs.DRDPMF = ComputeUniformPriorD(gsl[SegmentType.D]);
            else
                pmfs.DRDPMF = null;
            return pmfs;
        }

        /// <summary>
        /// Gives each allele total mass 1/(geneCount * alleles of its gene), spread evenly over its
        /// admissible positions, so the table sums to 1 when every allele has at least one
        /// position. Example: with two genes, one of them having three alleles, each of those
        /// alleles gets 1/6.
        /// </summary>
        public static Dictionary<string, Dictionary<int,double>> ComputeUniformPriorVorJ
            (GeneSegmentLibrary<byte> geneSegmentLibrary, SegmentType segmentType)
        {
            // D needs a two-index table, so this entry point returns null for it.
            if (segmentType == SegmentType.D)
                return null;
            Dictionary<string, int> alleleCount = new Dictionary<string, int>();

            string gene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                // Names containing Cons are left out of the counts and of the returned table; the
                // gene is the name up to the first '*'.
                if (!kvp.Value.Pn.Name.Contains("Cons"))
                {
                    gene = kvp.Value.Pn.Name.Split('*')[0];
                    if (!alleleCount.ContainsKey(gene))
                        alleleCount.Add(gene, 0);
                    alleleCount[gene]++;
                }
            }
            // geneCount is the number of distinct gene names, not of alleles.
            int geneCount = alleleCount.Count;

            var recombPMF = new Dictionary<string, Dictionary<int, double>>();
            string localGene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                localGene = kvp.Value.Pn.Name.Split('*')[0];
                if (!localGene.Contains("Cons"))
                {
                    // Keys of the result are full allele names, while alleleCount is keyed by
                    // gene.
                    recombPMF.Add(kvp.Value.Pn.Name, computePriorOnRecombinationPointsVorJ(kvp.Value, segmentType, geneCount, alleleCount[localGene]));
                }
            }
            return recombPMF;
        }

        /// <summary>
        /// Same counting as the V/J version, but each D allele gets a table over pairs of start and
        /// end offsets.
        /// </summary>
        public static Dictionary<string,Dictionary<int,Dictionary<int,double>>> ComputeUniformPriorD
            (GeneSegmentLibrary<byte> geneSegmentLibrary)
        {
            Dictionary<string, int> alleleCount = new Dictionary<string, int>();

            string gene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                if (!kvp.Value.Pn.Name.Contains("Cons"))
                {
                    gene = kvp.Value.Pn.Name.Split('*')[0];
                    if (!alleleCount.ContainsKey(gene))
                        alleleCount.Add(gene, 0);
                    alleleCount[gene]++;
                }
            }
            int geneCount = alleleCount.Count;

            string localGene;
            var recombProbs = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                localGene = kvp.Value.Pn.Name.Split('*')[0];
                if (!localGene.Contains("Cons"))
                {
                    recombProbs.Add(kvp.Value.Pn.Name, computePriorOnRecombinationPointsD(kvp.Value, geneCount,
                        alleleCount[localGene]));
                }
            }
            return recombProbs;
        }
        
        private static Dictionary<int,double> computePriorOnRecombinationPointsVorJ
            (GeneSegment<byte> geneSegment, SegmentType segmentType, int geneCount, int alleleCount)
        {
            // Keys are offsets from the segment's ends: for V, the distance back from Last; for J,
            // the distance forward from First.
            var posPMF = new Dictionary<int, double>();

            if (segmentType == SegmentType.V)
            {
                // The uniform range is every index after Cys2Start, with positions counted back
                // from Last. For example, length 300 and Cys2Start 290 give 9 points.
                // Cys2Start must lie before the last index or the rate divides by zero.
                double rate = 1.0 / (geneSegment.Pn.Seq.Length-geneSegment.Features[GeneFeatures.Cys2Start]-1) / (geneCount * alleleCount);
                for (int i = geneSegment.Features[GeneFeatures.Cys2Start]+1; i < geneSegment.Pn.Seq.Length; i++)
                {
                    // Offsets past Last fall in the P-region and are negative. Example: an
                    // original length of 294 padded to 300, with Cys2Start 290 and Last 293, gives
                    // offsets 2 down to -6.
                    int position = geneSegment.Features[GeneFeatures.Last] - i;
                    posPMF.Add(position, rate);

                }
            }
            else if (segmentType == SegmentType.J)
            {
                // The J range runs from the start up to JInvStart, exclusive. A JInvStart of 0
                // yields an empty PMF and an infinite rate.
                double rate = 1.0 / geneSegment.Features[GeneFeatures.JInvStart] / (geneCount * alleleCount);
                for (int i = 0; i < geneSegment.Features[GeneFeatures.JInvStart]; i++)
                {
                    // For a J padded at its 5' end, First is 6, so index 0 maps to offset -6; a
                    // JInvStart of 36 yields offsets -6 to 29, each weighted 1/36 before the gene
                    // and allele division.
                    int position = i - geneSegment.Features[GeneFeatures.First];
                    posPMF.Add(position, rate);
                }
            }
            return posPMF;
        }

        private static Dictionary<int, Dictionary<int, double>> computePriorOnRecombinationPointsD
            (GeneSegment<byte> geneSegment, int geneCount, int alleleCount)
        {
            int minD = 0;
            var posPMF = new Dictionary<int, Dictionary<int, double>>();
            // With minD 0, every pair i <= j over L positions is counted, L(L+1)/2 pairs in all,
            // so 2/(L(L+1)) splits the allele's share evenly. Example: L 22 gives 253 pairs, each
            // 1/253 before dividing by geneCount * alleleCount.
            double rate = 2.0 / ((geneSegment.Pn.Seq.Length-minD)*(geneSegment.Pn.Seq.Length-minD + 1)) / (geneCount * alleleCount);
            // i is the index of the first kept base and j of the last; j never precedes i + minD.
            for (int i = 0; i < geneSegment.Pn.Seq.Length-minD; i++)
            {
                // start counts from First and end counts back from Last, so both are negative
                // inside the P-regions; for a 22-base padded D with First 6 and Last 15, starts
                // and ends both run from -6 to 15.
                int start = i - geneSegment.Features[GeneFeatures.First]; 
                posPMF.Add(start, new Dictionary<int, double>());
                for (int j = i + minD; j < geneSegment.Pn.Seq.Length; j++)
                {
                    int end = geneSegment.Features[GeneFeatures.Last] - j;
                    posPMF[start].Add(end, rate);
                }
            }
            return posPMF;
        }

        /// <summary>
        /// Only the first entry of each conditional position PMF is used, so every gene shares one
        /// position distribution; First() throws if that PMF is empty. V and J must be present,
        /// while D is optional.
        /// </summary>
        public static PMFOnRearrangementParameters ComputePrior(Dictionary<SegmentType,GeneSegmentLibrary<byte>> gsl, PMFOnRearrangementParameters factors)
        {
            PMFOnRearrangementParameters pmfs = new PMFOnRearrangementParameters();
            pmfs.VRVPMF = computePriorVorJ(gsl[SegmentType.V], SegmentType.V, factors.VPMF, factors.RVonVPMF.First().Value);
            pmfs.JRJPMF = computePriorVorJ(gsl[SegmentType.J], SegmentType.J, factors.JPMF, factors.RJonJPMF.First().Value);
            if (gsl.ContainsKey(SegmentType.D))
                pmfs.DRDPMF = computePriorD(gsl[SegmentType.D], factors.DPMF, factors.RDonDPMF.First().Value);
            else
                pmfs.DRDPMF = null;
            return pmfs;
        }


        /// <summary>
        /// Each allele's value at a position is the position probability times its gene's
        /// probability, divided by the gene's allele count. Example: gene probability 0.2, two
        /// alleles and position probability 0.5 give 0.05.
        /// </summary>
        private static Dictionary<string, Dictionary<int, double>> computePriorVorJ
            (GeneSegmentLibrary<byte> geneSegmentLibrary, SegmentType segmentType, 
                Dictionary<string,double> genePMF, Dictionary<int, double> RonGenePMF)
        {
            if (segmentType == SegmentType.D)
                return null;

            Dictionary<string, int> alleleCount = new Dictionary<string, int>();

            string gene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                if (!kvp.Value.Pn.Name.Contains("Cons"))
                {
                    gene = kvp.Value.Pn.Name.Split('*')[0];
                    if (!alleleCount.ContainsKey(gene))
                        alleleCount.Add(gene, 0);
                    alleleCount[gene]++;
                }
            }
            int geneCount = alleleCount.Count;

            var recombPMF = new Dictionary<string, Dictionary<int, double>>();
            
            string localGene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                localGene = kvp.Value.Pn.Name.Split('*')[0];
                if (!localGene.Contains("Cons"))
                {
                    // Every counted gene needs an entry in genePMF; a missing one stops the whole
                    // computation with an exception.
                    if (!genePMF.ContainsKey(localGene))
                    {
                        throw new ArgumentException("The gene pmf does not contain entries for all of the gene segments in the library: "+localGene);
                    }
                    recombPMF.Add(kvp.Value.Pn.Name, new Dictionary<int, double>());
                    foreach (var rp in RonGenePMF)
                        recombPMF[kvp.Value.Pn.Name].Add(rp.Key, rp.Value * genePMF[localGene] / alleleCount[localGene]);
                }
            }
            return recombPMF;
        }

        /// <summary>
        /// D version of the same scaling, applied to each start and end pair of the shared
        /// two-level position PMF.
        /// </summary>
        private static Dictionary<string, Dictionary<int, Dictionary<int, double>>> computePriorD
            (GeneSegmentLibrary<byte> geneSegmentLibrary, Dictionary<string, double> genePMF, Dictionary<int, Dictionary<int, double>> RonGenePMF)
        {
            Dictionary<string, int> alleleCount = new Dictionary<string, int>();

            string gene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                if (!kvp.Value.Pn.Name.Contains("Cons"))
                {
                    gene = kvp.Value.Pn.Name.Split('*')[0];
                    if (!alleleCount.ContainsKey(gene))
                        alleleCount.Add(gene, 0);
                    alleleCount[gene]++;
                }
            }
            int geneCount = alleleCount.Count;

            var recombPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();

            string localGene;
            foreach (var kvp in geneSegmentLibrary.GeneSegments)
            {
                localGene = kvp.Value.Pn.Name.Split('*')[0];
                if (!localGene.Contains("Cons"))
                {
                    if (!genePMF.ContainsKey(localGene))
                        throw new ArgumentException("The gene pmf does not contain entries for all of the gene segments in the library: " + localGene);
                    recombPMF.Add(kvp.Value.Pn.Name, new Dictionary<int, Dictionary<int, double>>());
                    foreach (var rp1 in RonGenePMF)
                    {
                        recombPMF[kvp.Value.Pn.Name].Add(rp1.Key, new Dictionary<int, double>());
                        foreach (var rp2 in rp1.Value)
                            recombPMF[kvp.Value.Pn.Name][rp1.Key].Add(rp2.Key, rp2.Value * genePMF[localGene] / alleleCount[localGene]);
                    }
                }
            }
            return recombPMF;
        }

    }
}
