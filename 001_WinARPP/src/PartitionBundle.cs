/*
 * Loads the inputs for a partitioning run from a manifest of newline-separated paths.
 * ReadPartitionBundle reads the heavy, kappa and lambda FASTA files. For each chain it read, it
 * loads a prior, either from a file or as a uniform prior over the species' gene libraries, and
 * optional posterior marginals. It then decides whether the run pairs heavy with light chains or
 * uses one chain alone, and for a single chain copies that chain's sequences, prior and posterior
 * into Polynucleotides, RPPrior and RPPosterior. The Species given to the constructor must be set
 * before uniform priors are built.
 */
using System;
using System.Collections.Generic;
using MMLib3;
using ARPPLib;
using System.IO;

namespace WinARPP
{
    public class PartitionBundle
    {
        public PolynucleotideCollection<char> HeavyChains;
        public PolynucleotideCollection<char> KappaChains;
        public PolynucleotideCollection<char> LambdaChains;

        public PolynucleotideCollection<char> Polynucleotides;

        public PMFOnRearrangementParameters HeavyRPPrior;
        public PMFOnRearrangementParameters KappaRPPrior;
        public PMFOnRearrangementParameters LambdaRPPrior;

        public PMFOnRearrangementParameters RPPrior;

        public Dictionary<string, ParsedARMarginals> HeavyRPPosterior;
        public Dictionary<string, ParsedARMarginals> KappaRPPosterior;
        public Dictionary<string, ParsedARMarginals> LambdaRPPosterior;

        public Dictionary<string, ParsedARMarginals> RPPosterior;

        public Species Species;

        public ChainType ChainType;

        public CloneType CloneType;


        
        public PartitionBundle(Species species)
        {            
            Species = species;
        }

        public void ReadPartitionBundle(string partitionFilesNames)
        {
            string[] filenames = readPartitionBundleFilenames(partitionFilesNames);
            // A sequence line of NULL or blank skips that chain and leaves its collection null.
            if (filenames[0] != "NULL" && filenames[0] != String.Empty)
            {
                HeavyChains = Reader.ReadFasta(filenames[0], false);
            }
            if (filenames[1] != "NULL" && filenames[1] != String.Empty)
            {
                KappaChains = Reader.ReadFasta(filenames[1], false);
            }
            if (filenames[2] != "NULL" && filenames[2] != String.Empty)
            {
                LambdaChains = Reader.ReadFasta(filenames[2], false);
            }

            if (HeavyChains != null)
            {
                // A prior line of FLAT or blank builds a uniform prior from the species' heavy
                // gene libraries instead of reading a file.
                if (filenames[3] != "FLAT" && filenames[3] != String.Empty)
                {
                    HeavyRPPrior = PMFOnRearrangementParameters.Read(filenames[3]);
                }
                else
                {
                    var heavyGenes = new GeneSegmentLibraryCollection(ChainType.Heavy, Species, false);
                    HeavyRPPrior = GeneSegmentLibraryBuilder.ComputeUniformPrior(heavyGenes.GeneSegmentLibraries);
                }
                // A posterior line of NULL or blank means none; otherwise the whole file is read
                // and parsed into marginals keyed by string.
                if (filenames[6] != "NULL" && filenames[6] != String.Empty)
                {
                    string fileContent = File.ReadAllText(filenames[6]);
                    HeavyRPPosterior = ClanHelper<byte, byte>.ReadMarginalsFromString(fileContent);
                }
            }
            if (KappaChains != null)
            {
                if (filenames[4] != "FLAT" && filenames[4] != String.Empty)
                {
                    KappaRPPrior = PMFOnRearrangementParameters.Read(filenames[4]);
                }
                else
                {
                    var kappaGenes = new GeneSegmentLibraryCollection(ChainType.Kappa, Species, false);
                    KappaRPPrior = GeneSegmentLibraryBuilder.ComputeUniformPrior(kappaGenes.GeneSegmentLibraries);
                }
                if (filenames[7] != "NULL" && filenames[7] != String.Empty)
                {
                    string fileContent = File.ReadAllText(filenames[7]);
                    KappaRPPosterior = ClanHelper<byte, byte>.ReadMarginalsFromString(fileContent);
                }
            }

            if (LambdaChains != null)
            {
                if (filenames[5] != "FLAT" && filenames[5] != String.Empty)
                {
                    LambdaRPPrior = PMFOnRearrangementParameters.Read(filenames[5]);
                }
                else
                {
                    var lambdaGenes = new GeneSegmentLibraryCollection(ChainType.Lambda, Species, false);
                    LambdaRPPrior = GeneSegmentLibraryBuilder.ComputeUniformPrior(lambdaGenes.GeneSegmentLibraries);
                }
                if (filenames[8] != "NULL" && filenames[8] != String.Empty)
                {
                    string fileContent = File.ReadAllText(filenames[8]);
                    LambdaRPPosterior = ClanHelper<byte, byte>.ReadMarginalsFromString(fileContent);
                }
            }

            // Heavy plus either light chain gives a paired run; when kappa and lambda are both
            // present alongside heavy, this branch still wins and the error below is not raised.
            if ((HeavyChains != null) && (KappaChains != null || LambdaChains != null))
            {
                CloneType = CloneType.BothChains;
            }
            else if (KappaChains != null && LambdaChains != null)
            {
                // Without heavy chains, kappa and lambda together are rejected, since a
                // single-chain run needs one chain type.
                throw new System.ArgumentException("Please separate the kappa and lambda chains to do single-chain partitioning.");
            }
            else
            {
                // At most one chain collection is non-null here, so at most one of the branches
                // below can match.
                CloneType = CloneType.SingleChain;
                if(HeavyChains != null)
                {
                    ChainType = ChainType.Heavy;
                    Polynucleotides = HeavyChains;
                    RPPosterior = HeavyRPPosterior;
                    RPPrior = HeavyRPPrior;
                }
                else if (KappaChains != null)
                {
                    ChainType = ChainType.Kappa;
                    Polynucleotides = KappaChains;
                    RPPosterior = KappaRPPosterior;
                    RPPrior = KappaRPPrior;
                }
                else if (LambdaChains != null)
                {
                    ChainType = ChainType.Lambda;
                    Polynucleotides = LambdaChains;
                    RPPosterior = LambdaRPPosterior;
                    RPPrior = LambdaRPPrior;
                }
                else
                {
                    // Reached when every sequence line was NULL or blank.
                    throw new System.ArgumentException("No polynucleotides were read.");
                }
            }
        }
        /// <summary>
        /// Returns the manifest split on '\n' with each line trimmed, which also strips a trailing
        /// '\r' left by Windows line endings; throws FileNotFoundException when the path does not
        /// exist.
        /// </summary>
        private string[] readPartitionBundleFilenames(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("File " + filename + " was not found.");
            }

            string contents;
            using (StreamReader sreader = File.OpenText(filename))
            {
                contents = sreader.ReadToEnd();
            }
            string[] filenames = contents.Split('\n');

            for (int i = 0; i < filenames.Length; i++)
            {
                filenames[i] = filenames[i].Trim();
            }

            return filenames;
        }
    }
}
