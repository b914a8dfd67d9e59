/*
 * Builds the V, D and J gene segment libraries for one species and chain from data embedded in the
 * assembly. The constructor fills two nested lookup tables, each mapping species to chain to
 * segment. One holds raw FASTA bytes and the other the manifest resource names of annotation
 * files. loadLibraries then reads the entries for the chosen species and chain. V and J segments
 * combine sequences with their annotations, while D segments have no annotations and are doubled
 * with their complements, all gathered in GeneSegmentLibraries keyed by segment type.
 */
using MMLib3;
using System;
using System.Collections.Generic;
using System.IO;

namespace ARPPLib
{
    public class GeneSegmentLibraryCollection
    {
        #region Fields
        /// <summary>
        /// Maps species to chain to segment to the FASTA bytes of that segment set; the segments
        /// present here decide which libraries get built.
        /// </summary>
        Dictionary<Species, Dictionary<ChainType, Dictionary<SegmentType, byte[]>>> librarySequenceSources;
        /// <summary>
        /// Same nesting, but each value is the manifest resource name of an annotation file; only V
        /// and J entries exist, since D segments are built without annotations.
        /// </summary>
        Dictionary<Species, Dictionary<ChainType, Dictionary<SegmentType, string>>> libraryFeatureSources;
        #endregion

        #region Properties
        /// <summary>
        /// Chain and SourceSpecies select which table entry loadLibraries reads; changing them
        /// after construction does not rebuild GeneSegmentLibraries.
        /// </summary>
        public ChainType Chain { get; set; }
        public Species SourceSpecies { get; set; }
        /// <summary>
        /// Filled by loadLibraries with one library per segment type listed for the chosen species
        /// and chain: V, D and J for a heavy chain, V and J for kappa or lambda.
        /// </summary>
        public Dictionary<SegmentType, GeneSegmentLibrary<byte>> GeneSegmentLibraries;
        #endregion

        /// <summary>
        /// Both lookup tables must exist before loadLibraries runs, so the three calls keep this
        /// order. completeOnly is forwarded to the V and J builds only. A species or chain without
        /// an entry makes loadLibraries throw KeyNotFoundException.
        /// </summary>
        public GeneSegmentLibraryCollection(ChainType chain, Species sourceSpecies, bool completeOnly = false)
        {
            Chain = chain;
            SourceSpecies = sourceSpecies;
            makeLibrarySources();
            makeFeaturesSources();
            loadLibraries(completeOnly);
        }

        private void makeLibrarySources()
        {
            librarySequenceSources = new Dictionary<Species, Dictionary<ChainType, Dictionary<SegmentType, byte[]>>>();

            librarySequenceSources.Add(Species.Homo_sapiens, new Dictionary<ChainType, Dictionary<SegmentType, byte[]>>());
            librarySequenceSources[Species.Homo_sapiens].Add(ChainType.Heavy, new Dictionary<SegmentType, byte[]>());
            // Each heavy chain has V, D and J entries; the light chains below have only V and J,
            // so no D library is built for them.
            librarySequenceSources[Species.Homo_sapiens][ChainType.Heavy].Add(SegmentType.V, Resource1.Homo_sapiens_IGHV_5);
            librarySequenceSources[Species.Homo_sapiens][ChainType.Heavy].Add(SegmentType.D, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGHD);
            librarySequenceSources[Species.Homo_sapiens][ChainType.Heavy].Add(SegmentType.J, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGHJ);
            librarySequenceSources[Species.Homo_sapiens].Add(ChainType.Kappa, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Homo_sapiens][ChainType.Kappa].Add(SegmentType.V, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGKV);
            librarySequenceSources[Species.Homo_sapiens][ChainType.Kappa].Add(SegmentType.J, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGKJ);
            librarySequenceSources[Species.Homo_sapiens].Add(ChainType.Lambda, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Homo_sapiens][ChainType.Lambda].Add(SegmentType.V, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGLV);
            librarySequenceSources[Species.Homo_sapiens][ChainType.Lambda].Add(SegmentType.J, Resource1.IMGT_ARPP_Homo_sapiens_reference_IGLJ);

            librarySequenceSources.Add(Species.Macaca_mulatta, new Dictionary<ChainType, Dictionary<SegmentType, byte[]>>());
            librarySequenceSources[Species.Macaca_mulatta].Add(ChainType.Heavy, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Heavy].Add(SegmentType.V, Resource1.Macaca_mulatta_IGHV_4);
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Heavy].Add(SegmentType.D, Resource1.Macaca_mulatta_IGHD_2);
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Heavy].Add(SegmentType.J, Resource1.Macaca_mulatta_IGHJ_2);
            librarySequenceSources[Species.Macaca_mulatta].Add(ChainType.Kappa, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Kappa].Add(SegmentType.V, Resource1.IMGT_Macaca_mulatta_IGKV_reference);
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Kappa].Add(SegmentType.J, Resource1.IMGT_Macaca_mulatta_JK);
            librarySequenceSources[Species.Macaca_mulatta].Add(ChainType.Lambda, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Lambda].Add(SegmentType.V, Resource1.ARPP_Macaca_mulatta_reference_IGLV);
            librarySequenceSources[Species.Macaca_mulatta][ChainType.Lambda].Add(SegmentType.J, Resource1.ARPP_Macaca_mulatta_reference_IGLJ);

            // This species has only a heavy chain entry, so asking for kappa or lambda fails at
            // the lookup in loadLibraries.
            librarySequenceSources.Add(Species.Macaca_fascicularis, new Dictionary<ChainType, Dictionary<SegmentType, byte[]>>());
            librarySequenceSources[Species.Macaca_fascicularis].Add(ChainType.Heavy, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Macaca_fascicularis][ChainType.Heavy].Add(SegmentType.V, Resource1.ARPP_Macaca_fascicularis_IGHV_reference);
            librarySequenceSources[Species.Macaca_fascicularis][ChainType.Heavy].Add(SegmentType.D, Resource1.ARPP_Macaca_fascicularis_IGHD_reference);
            librarySequenceSources[Species.Macaca_fascicularis][ChainType.Heavy].Add(SegmentType.J, Resource1.ARPP_Macaca_fascicularis_IGHJ_reference);

            librarySequenceSources.Add(Species.Mus_musculus, new Dictionary<ChainType, Dictionary<SegmentType, byte[]>>());
            librarySequenceSources[Species.Mus_musculus].Add(ChainType.Heavy, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Mus_musculus][ChainType.Heavy].Add(SegmentType.V, Resource1.Mus_musculus_IGHV_2);
            librarySequenceSources[Species.Mus_musculus][ChainType.Heavy].Add(SegmentType.D, Resource1.Mus_musculus_IGHD_1);
            librarySequenceSources[Species.Mus_musculus][ChainType.Heavy].Add(SegmentType.J, Resource1.Mus_musculus_IGHJ_1);
            librarySequenceSources[Species.Mus_musculus].Add(ChainType.Kappa, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Mus_musculus][ChainType.Kappa].Add(SegmentType.V, Resource1.ARPP_C57BL6_reference_IGKV);
            librarySequenceSources[Species.Mus_musculus][ChainType.Kappa].Add(SegmentType.J, Resource1.ARPP_C57BL6_reference_IGKJ);
            librarySequenceSources[Species.Mus_musculus].Add(ChainType.Lambda, new Dictionary<SegmentType, byte[]>());
            librarySequenceSources[Species.Mus_musculus][ChainType.Lambda].Add(SegmentType.V, Resource1.ARPP_C57BL6_reference_IGLV);
            librarySequenceSources[Species.Mus_musculus][ChainType.Lambda].Add(SegmentType.J, Resource1.ARPP_C57BL6_reference_IGLJ);

        }

        private void makeFeaturesSources()
        {
            libraryFeatureSources = new Dictionary<Species, Dictionary<ChainType, Dictionary<SegmentType, string>>>();
            libraryFeatureSources.Add(Species.Homo_sapiens, new Dictionary<ChainType, Dictionary<SegmentType, string>>());
            libraryFeatureSources[Species.Homo_sapiens].Add(ChainType.Heavy, new Dictionary<SegmentType, string>());
            // These strings are full manifest resource names, formed from the default namespace,
            // the folder, then the file name with its spaces, and must match the embedded files
            // exactly.
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Heavy].Add(SegmentType.V, "ARPPLib.library.Homo sapiens IGHV 5.txt");
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Heavy].Add(SegmentType.J, "ARPPLib.library.IMGT-ARPP Homo sapiens reference IGHJ annotations.txt");
            libraryFeatureSources[Species.Homo_sapiens].Add(ChainType.Kappa, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Kappa].Add(SegmentType.V, "ARPPLib.library.IMGT-ARPP Homo sapiens reference IGKV annotations.txt");
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Kappa].Add(SegmentType.J, "ARPPLib.library.IMGT-ARPP Homo sapiens reference IGKJ annotations.txt");
            libraryFeatureSources[Species.Homo_sapiens].Add(ChainType.Lambda, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Lambda].Add(SegmentType.V, "ARPPLib.library.IMGT-ARPP Homo sapiens reference IGLV annotations.txt");
            libraryFeatureSources[Species.Homo_sapiens][ChainType.Lambda].Add(SegmentType.J, "ARPPLib.library.IMGT-ARPP Homo sapiens reference IGLJ annotations.txt");


            libraryFeatureSources.Add(Species.Macaca_mulatta, new Dictionary<ChainType, Dictionary<SegmentType, string>>());
            libraryFeatureSources[Species.Macaca_mulatta].Add(ChainType.Heavy, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Heavy].Add(SegmentType.V, "ARPPLib.library.Macaca_mulatta IGHV 4.txt");
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Heavy].Add(SegmentType.J, "ARPPLib.library.Macaca_mulatta IGHJ 2.txt");
            libraryFeatureSources[Species.Macaca_mulatta].Add(ChainType.Lambda, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Lambda].Add(SegmentType.V, "ARPPLib.library.ARPP Macaca mulatta reference IGLV annotations.txt");
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Lambda].Add(SegmentType.J, "ARPPLib.library.ARPP Macaca mulatta reference IGLJ annotations.txt");
            libraryFeatureSources[Species.Macaca_mulatta].Add(ChainType.Kappa, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Kappa].Add(SegmentType.V, "ARPPLib.library.IMGT Macaca mulatta reference IGKV annotations.txt");
            libraryFeatureSources[Species.Macaca_mulatta][ChainType.Kappa].Add(SegmentType.J, "ARPPLib.library.IMGT Macaca mulatta reference IGKJ annotations.txt");

            libraryFeatureSources.Add(Species.Macaca_fascicularis, new Dictionary<ChainType, Dictionary<SegmentType, string>>());
            libraryFeatureSources[Species.Macaca_fascicularis].Add(ChainType.Heavy, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Macaca_fascicularis][ChainType.Heavy].Add(SegmentType.V, "ARPPLib.library.ARPP Macaca fascicularis reference IGHV annotations.txt");
            libraryFeatureSources[Species.Macaca_fascicularis][ChainType.Heavy].Add(SegmentType.J, "ARPPLib.library.ARPP Macaca fascicularis reference IGHJ annotations.txt");

            libraryFeatureSources.Add(Species.Mus_musculus, new Dictionary<ChainType, Dictionary<SegmentType, string>>());
            libraryFeatureSources[Species.Mus_musculus].Add(ChainType.Heavy, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Mus_musculus][ChainType.Heavy].Add(SegmentType.V, "ARPPLib.library.Mus_musculus IGHV 2.txt");
            libraryFeatureSources[Species.Mus_musculus][ChainType.Heavy].Add(SegmentType.J, "ARPPLib.library.Mus_musculus IGHJ 1.txt");
            libraryFeatureSources[Species.Mus_musculus].Add(ChainType.Kappa, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Mus_musculus][ChainType.Kappa].Add(SegmentType.V, "ARPPLib.library.ARPP C57BL6 reference IGKV annotations.txt");
            libraryFeatureSources[Species.Mus_musculus][ChainType.Kappa].Add(SegmentType.J, "ARPPLib.library.ARPP C57BL6 reference IGKJ annotations.txt");
            libraryFeatureSources[Species.Mus_musculus].Add(ChainType.Lambda, new Dictionary<SegmentType, string>());
            libraryFeatureSources[Species.Mus_musculus][ChainType.Lambda].Add(SegmentType.V, "ARPPLib.library.ARPP C57BL6 reference IGLV annotations.txt");
            libraryFeatureSources[Species.Mus_musculus][ChainType.Lambda].Add(SegmentType.J, "ARPPLib.library.ARPP C57BL6 reference IGLJ annotations.txt");


        }

        /// <summary>
        /// completeOnly has a default here, but the constructor always passes its own value.
        /// </summary>
        private void loadLibraries(bool completeOnly = false)
        {
            // Created once and used only for D segments, to make the complement of each D
            // sequence.
            Complementer<char> c = new Complementer<char>(new NucleotideChars());

            GeneSegmentLibraries = new Dictionary<SegmentType, GeneSegmentLibrary<byte>>();

            // The loop runs over the segment keys of the sequence table; for a V or J key a
            // matching entry must also exist in the feature table, or that lookup throws.
            foreach (SegmentType seg in librarySequenceSources[SourceSpecies][Chain].Keys)
            {
                try
                {
                    // Resource bytes are decoded as ASCII and carriage returns removed, so files
                    // with Windows line endings parse like newline-only FASTA.
                    string libraryString = System.Text.Encoding.ASCII.GetString(librarySequenceSources[SourceSpecies][Chain][seg]);
                    libraryString = libraryString.Replace("\r", string.Empty);
                    // The D branch below adds complements to this same parsed collection before
                    // building its library.
                    PolynucleotideCollection<char> imgtlibrary = Reader.ParseFasta(libraryString);

                    if (seg != SegmentType.D)
                    {
                        GeneSegmentInfo gsi;
                        // The annotation file is opened as an embedded resource stream and closed
                        // by using as soon as the features are read; GetManifestResourceStream
                        // returns null when the name matches no resource.
                        using (Stream annotations = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(libraryFeatureSources[SourceSpecies][Chain][seg]))
                        {
                            gsi = GeneSegmentLibraryBuilder.ReadFeatures(annotations);
                        }
                        // Each segment type is added once, since the loop visits each key of the
                        // sequence table once; Dictionary.Add would throw on a repeat.
                        GeneSegmentLibraries.Add(seg, GeneSegmentLibraryBuilder.MakeByteLibrary(imgtlibrary, gsi, seg, completeOnly));

                    }
                    if (seg == SegmentType.D)
                    {
                        // Complements are gathered in a separate list and added after the loop, so
                        // the collection being enumerated is never changed during its foreach.
                        List<Polynucleotide<char>> complements = new List<Polynucleotide<char>>();
                        foreach (Polynucleotide<char> iPoly in imgtlibrary)
                        {
                            string[] split = GeneSegmentLibraryBuilder.ParseName(iPoly.Name);
                            Polynucleotide<char> iipoly = c.Complement(iPoly);
                            // The new name is rebuilt from the three parsed name parts with "C-"
                            // inserted, so parts "A", "B", "C" give "AC-B*C", which sets the
                            // complemented copy apart from its source.
                            iipoly.Name = split[0] + "C-" + split[1] + "*" + split[2];
                            complements.Add(iipoly);
                        }
                        foreach (Polynucleotide<char> complement in complements)
                        {
                            imgtlibrary.AddMember(complement);
                        }

                        // D sequences are built with an empty GeneSegmentInfo and without
                        // completeOnly, so the library holds each D segment and its complement.
                        GeneSegmentLibraries.Add(seg, GeneSegmentLibraryBuilder.MakeByteLibrary(imgtlibrary, new GeneSegmentInfo(), seg));
                    }
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }


    }
}
