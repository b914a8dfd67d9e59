/*
 * Infers the unmutated common ancestor (UCA) of a set of related heavy- or light-chain sequences
 * as a per-site probability sequence, along with a tree over the sequences and posterior
 * probabilities at its nodes. The Process methods share one two-pass loop. They place the
 * sequences on a Newick tree, score gene-segment rearrangement parses of the root likelihood
 * against a prior (alignClone), realign the members to the resulting UCA (alignAndTrim), add the
 * UCA to the members and rebuild the tree with PHYLIP DNAML, then repeat the alignment on that
 * tree. Intermediate results stay in fields (newick, recomb, MDL, muFreq, chain and the posterior
 * dictionaries), so a Process call must come before any Write call. Static Rename helpers swap
 * sequence names for indices and return the mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using MMLib3;
using TBKMath;

namespace ARPPLib
{
    /// <summary>
    /// One instance holds the results of its latest Process call. Each call resets the posterior
    /// dictionaries and score keepers, and overwrites newick, MDL, recomb and muFreq, so the Write
    /// methods report only the last run.
    /// </summary>
    public class UCAInferrer
    {
        PMFOnRearrangementParameters priorPMF;  // prior distribution on likelihoods
        PMFOnRearrangementParameters priorPMF2; // prior for light chain, in case heavy and light chains are processed simultaneously
        Species species; // for inference of v and j prefixes, if desired
        ChainType chain; // heavy or light
        /// <summary>
        /// Passed as all three thresholds to ParseController and as the Recombinator threshold in
        /// alignClone.
        /// </summary>
        double parScoreThreshold;
        /// <summary>
        /// Set from RunInfo by the second constructor and overwritten by the two-member branches of
        /// Process. alignAndTrim hands it to LikelihoodPMFComparer.
        /// </summary>
        double muFreq;  // for computing likelihoods of sequences during alignment

        GapScores gapScores; // For when we do low-resolution alignment
        TreeInferencer treeInferencer;

        /// <summary>
        /// The current tree string. It starts as a palm or user tree, is replaced by DNAML output
        /// or a two-leaf tree, and ends as the final tree's descriptor, which WriteTree writes.
        /// </summary>
        string newick;

        RecombinationMaker recomMaker;

        /// <summary>
        /// Set by placeSequencesOnTree from the members' common length; it sizes the root's "UCA"
        /// contents.
        /// </summary>
        int alignmentLength;

        /// <summary>
        /// Following execution, this holds the minimum description length (MDL).
        /// </summary>
        public double MDL;

        /// <summary>
        /// Rebuilt by every alignClone call, so WriteParameters shows the parses of the most recent
        /// alignment only. Before any alignment it is null.
        /// </summary>
        Recombinator<double[],byte> recomb;

        /// <summary>
        /// To have some memory of the posterior distributions on the UCA (for comparison
        /// with other inference methods.)
        /// </summary>
        public Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> HNodePosteriors; // Simultaneous or heavy chain
        public Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> LNodePosteriors; // Simultaneous or light chain

        /// <summary>
        /// To keep track of the scores for all of the parses
        /// </summary>
        public ScoreKeeper<RearrangementParameters> RearrParams;
        /// <summary>
        /// Replaced inside alignClone by the recombinator's keeper, chosen by the chain in force
        /// during that call.
        /// </summary>
        public ScoreKeeper<RearrangementParameters> HRearrParams;
        public ScoreKeeper<RearrangementParameters> LRearrParams;

        /// <summary>
        /// These two rates go into the C= option of the joint heavy-plus-light DNAML run in the
        /// paired Process, with heavy sites given twice the light rate.
        /// </summary>
        double heavyChainRelativeRate = 2.0;
        double lightChainRelativeRate = 1.0;

        /// <param name="model">for example, use MMLib3.K81EvolutionModel.Create(?). Affects outcome</param>
		/// <param name="priorPMF">The prior on parameters, (which should be generated from training data with bootstrapping), though it could be a uniform distribution.</param>
        public UCAInferrer(Species species, ChainType chain, double parScoreThreshold,
            MMLib3.NucleotideEvolutionModel model, GapScores gapScores, PMFOnRearrangementParameters priorPMF, PMFOnRearrangementParameters priorPMF2 = null)
        {
            // Unlike the RunInfo constructor, this one leaves muFreq at its default 0. The first
            // alignAndTrim of a Process run therefore gives its comparer 0.
            this.species = species;
            this.chain = chain;
            this.parScoreThreshold = parScoreThreshold;
            this.gapScores = gapScores;
            this.priorPMF = priorPMF;
            this.priorPMF2 = priorPMF2;

            treeInferencer = new TreeInferencer(model);
        }

        /// <param name="model">for example, use MMLib3.K81EvolutionModel.Create(?). Affects outcome</param>
        public UCAInferrer(RunInfo runInfo, MMLib3.NucleotideEvolutionModel model, PMFOnRearrangementParameters priorPMF, PMFOnRearrangementParameters priorPMF2 = null)
        {
            this.priorPMF = priorPMF;
            this.priorPMF2 = priorPMF2;

            this.species = runInfo.Species;
            this.chain = runInfo.Chain;
            this.parScoreThreshold = runInfo.ExcThreshold;
            this.muFreq = runInfo.ProbMutation;
            // Here gap scores are built from the run's gap probabilities; the other constructor
            // takes a ready-made GapScores.
            this.gapScores = new MMLib3.GapScores(runInfo.GapProbabilities);

            treeInferencer = new TreeInferencer(model);
        }

        private void initializeArrays()
        {
            // Called at the start of every Process overload, so posteriors and parse scores from
            // an earlier call never mix with the new run.
            HNodePosteriors = new Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
            LNodePosteriors = new Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();

            RearrParams = new ScoreKeeper<RearrangementParameters>();
            HRearrParams = new ScoreKeeper<RearrangementParameters>();
            LRearrParams = new ScoreKeeper<RearrangementParameters>();
        }

        /// <summary>
        /// Single-chain inference that starts from a palm tree with the given branch length. If
        /// either alignment yields an empty UCA, the method returns early; the posterior
        /// dictionaries then stay empty and newick is left at its last value.
        /// </summary>
        public void Process(PolynucleotideCollection<char> polynucleotides, double branchLength, bool flattenLibraries, bool quicktree)
        {
            this.initializeArrays();

            // The first pass needs some tree to compute a root likelihood from, so all members
            // hang off one internal node below the root.
            newick = this.makePalmTreeString<char>(polynucleotides, branchLength);
            PolynucleotideCollection<byte> members = Converter.ToPolynucleotideByteCollection(polynucleotides);
            Tree<Polynucleotide<byte>> inputTree = this.placeSequencesOnTree(newick, members);
            // Align the first time without exception penalty because re-alignment necessary and exc penalty not saved
            Polynucleotide<double[]> plquery; // though it could be passed out by alignClone, better to have this here
            Polynucleotide<double[]> uca;
            try
            {
                uca = this.alignClone(inputTree, out plquery, flattenLibraries, priorPMF);
                // alignClone returns a zero-length UCA when no parse scored (TopItem was null).
                // Nothing further can be inferred, so the run stops.
                if (uca.Seq.Length == 0) { return; }
                this.alignAndTrim(plquery, uca, members);
                // Adding the UCA as a member puts it into the DNAML input below. alignAndTrim has
                // just made it the same length as every member, which placeSequencesOnTree later
                // requires.
                members.AddMember(Converter.ToPolynucleotideByte(uca));
            }
            catch (Exception e) { throw new Exception("Exception aligning clone", e); }

            polynucleotides = Converter.ToPolynucleotideCharCollection(members);

            // The O= field takes the member count, which now includes the UCA. The "S;" option is
            // appended only when quicktree is false.
            string options = "R1=0.95 5;O=" + polynucleotides.Count + ";";
            if (!quicktree)
            {
                options += "S;";
            }
            // DNAML is used only with three or more members, UCA included. Smaller sets go to the
            // hand-built two-leaf tree below.
            if (polynucleotides.Count > 2)
            {
                string[] input = PhylipWrapper.RunDNAML(polynucleotides, options);
                newick = input[0];
                newick = rerootNewick(newick);
            }
            else
            {
                // In this branch the first two names are compared site by site, counting positions
                // where NucleotideBytes.AreConsistent fails.
                this.muFreq = 0;
                List<string> names = members.GetNames();
                for (int i = 0; i < members.MaxLength; ++i)
                {
                    this.muFreq += NucleotideBytes.AreConsistent(members[names[0]].Seq[i], members[names[1]].Seq[i]) ? 0 : 1;
                }
                // For example, 3 inconsistent sites out of 100 give (3 + 1) / (100 + 20) = 4 /
                // 120, about 0.033.
                this.muFreq = (this.muFreq + 1) / (members.MaxLength + 20); // (+ 1) is Laplace's rule of succession, (+20) is for regularization
                // Removing the second member leaves a single leaf, so the palm tree below has just
                // one child of the root.
                members.RemoveMember(names[1]);
                // Unlike ProcessSimple and the paired Process, this overload converts the mismatch
                // fraction into a distance before using it as the branch length.
                double startMu = JCEvolutionModel.ProbabilityToDistance(this.muFreq);
                newick = this.makePalmTreeString<byte>(members, startMu);
            }
            // The sequences now include the UCA and may have been trimmed, so they are placed
            // again on the new tree.
            inputTree = this.placeSequencesOnTree(newick, members);
            // Align the 2nd time with exception penalty because second time is for keeps, and the tree has changed
            Dictionary<Tree<Polynucleotide<byte>>, double[][]> likelihoods;
            try
            {
                Polynucleotide<double[]> newUCA;
                uca = this.alignClone(inputTree, out newUCA, flattenLibraries, priorPMF);

                if (uca.Seq.Length == 0) { return; }
                // A true result means the members and the UCA were rewritten to a new alignment.
                // The tree must be rebuilt so its leaves carry the new sequences.
                if (this.alignAndTrim(newUCA, uca, members)) // new alignment means new newUCA
                {
                    inputTree = this.placeSequencesOnTree(newick, members);
                }
                // The out parameter overwrites newUCA, but the entry stored for the root below is
                // uca, the PMF sequence from alignClone.
                likelihoods = this.computeLikelihood(inputTree, out newUCA, int.MaxValue);
                // Only the dictionary for the current chain is replaced and seeded with the root's
                // UCA; the other keeps the empty one from initializeArrays.
                if (chain == ChainType.Heavy)
                {
                    this.HNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.HNodePosteriors.Add(inputTree, uca);
                }
                else
                {
                    this.LNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.LNodePosteriors.Add(inputTree, uca);
                }

            }
            catch (Exception e) { throw new Exception("Exception aligning clone", e); }

            if (chain == ChainType.Heavy)
            {
                // ComputePosteriors gets per-node likelihoods and the dictionary already holding
                // the root entry. That same dictionary object is what WritePosteriorPMFs and
                // WritePosteriorSequences later read.
                treeInferencer.ComputePosteriors(inputTree, likelihoods, HNodePosteriors);
            }
            else
            {
                treeInferencer.ComputePosteriors(inputTree, likelihoods, LNodePosteriors);
            }
            // The descriptor of the final tree replaces the DNAML or two-leaf string, so WriteTree
            // reports the tree that posteriors were computed on.
            newick = inputTree.GetDescriptor();
        }

        /// <param name="polynucleotides">Need to set Names to numbers for final processing.</param>
        public void Process(PolynucleotideCollection<char> polynucleotides, double branchLength, bool flattenLibraries, bool quicktree, string userTree)
        {
            // Same pipeline as the palm-tree overload, but the first alignment runs on the
            // caller's Newick tree. That tree is replaced after the first pass, so userTree shapes
            // only the first UCA estimate.
            this.initializeArrays();

            PolynucleotideCollection<byte> members = Converter.ToPolynucleotideByteCollection(polynucleotides);
            newick = userTree;
            Tree<Polynucleotide<byte>> inputTree = this.placeSequencesOnTree(newick, members);
            // Align the first time without exception penalty because re-alignment necessary and exc penalty not saved
            Polynucleotide<double[]> plquery; // though it could be passed out by alignClone, better to have this here
            Polynucleotide<double[]> uca;
            try
            {
                uca = this.alignClone(inputTree, out plquery, flattenLibraries, priorPMF);
                if (uca.Seq.Length == 0) { return; }
                this.alignAndTrim(plquery, uca, members);
                members.AddMember(Converter.ToPolynucleotideByte(uca));
            }
            catch (Exception e)
            {
                throw new Exception("Exception aligning clone", e);
            }

            polynucleotides = Converter.ToPolynucleotideCharCollection(members);

            string options = "R1=0.95 5;O=" + polynucleotides.Count + ";";
            if (!quicktree)
            {
                options += "S;";
            }
            if (polynucleotides.Count > 2)
            {
                string[] input = PhylipWrapper.RunDNAML(polynucleotides, options);
                newick = input[0];
                newick = rerootNewick(newick);
            }
            else
            {
                this.muFreq = 0;
                List<string> names = members.GetNames();
                for (int i = 0; i < members.MaxLength; ++i)
                {
                    this.muFreq += NucleotideBytes.AreConsistent(members[names[0]].Seq[i], members[names[1]].Seq[i]) ? 0 : 1;
                }
                this.muFreq = (this.muFreq + 1) / (members.MaxLength + 20); // (+ 1) is Laplace's rule of succession, (+20) is for regularization
                // Here the distance is computed before the second member is removed, whereas the
                // other overload removes it first; the value is the same either way, since muFreq
                // is already fixed.
                double startMu = JCEvolutionModel.ProbabilityToDistance(this.muFreq);
                members.RemoveMember(names[1]);
                newick = this.makePalmTreeString<byte>(members, startMu);
            }
            inputTree = this.placeSequencesOnTree(newick, members);
            // Align the 2nd time with exception penalty because second time is for keeps, and the tree has changed
            Dictionary<Tree<Polynucleotide<byte>>, double[][]> likelihoods;
            try
            {
                Polynucleotide<double[]> newUCA;
                uca = this.alignClone(inputTree, out newUCA, flattenLibraries, priorPMF);
                if (uca.Seq.Length == 0) { return; }
                if (this.alignAndTrim(newUCA, uca, members)) // new alignment means new newUCA
                {
                    inputTree = this.placeSequencesOnTree(newick, members);
                }
                likelihoods = this.computeLikelihood(inputTree, out newUCA, int.MaxValue);
                if (chain == ChainType.Heavy)
                {
                    this.HNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.HNodePosteriors.Add(inputTree, uca);
                }
                else
                {
                    this.LNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.LNodePosteriors.Add(inputTree, uca);
                }

            }
            catch (Exception e)
            {
                throw new Exception("Exception aligning clone", e);
            }

            if (chain == ChainType.Heavy)
            {
                treeInferencer.ComputePosteriors(inputTree, likelihoods, HNodePosteriors);
            }
            else
            {
                treeInferencer.ComputePosteriors(inputTree, likelihoods, LNodePosteriors);
            }
            newick = inputTree.GetDescriptor();
        }

        /// <summary>
        /// For the purposes of early visualization of whether there is "signal" in CDR3 pairings, returns 
        /// cluster MDL only.  This assumes that none of the sequences would
        /// have more than one Most Recent Common Ancestor (MRCA, which in our case is the UCA) because they 
        /// are too close to each other. 
        /// </summary>
        /// <param name="polynucleotides">Input DNA data. Typically CDR3 only</param>
		public double ProcessSimple(PolynucleotideCollection<char> polynucleotides, double branchLength, bool quicktree, bool verbose = false)
		{
			// A shortened pipeline: parses are always scored with flattenLibraries false, no
			// likelihoods or posteriors are computed, and the result is the MDL from the second
			// alignment.
			this.initializeArrays();

            newick = this.makePalmTreeString<char>(polynucleotides, branchLength);
            PolynucleotideCollection<byte> members = Converter.ToPolynucleotideByteCollection(polynucleotides);
            Tree<Polynucleotide<byte>> inputTree = this.placeSequencesOnTree(newick, members);
            // Align the first time without exception penalty because re-alignment necessary and exc penalty not saved
            Polynucleotide<double[]> plquery; // though it could be passed out by alignClone, better to have this here
            Polynucleotide<double[]> uca;
            try
            {
                uca = this.alignClone(inputTree, out plquery, false, priorPMF);
                // NaN tells the caller that no parse scored, in contrast to a real MDL value.
                if (uca.Seq.Length == 0) { return double.NaN; }
                this.alignAndTrim(plquery, uca, members);
                members.AddMember(Converter.ToPolynucleotideByte(uca));
            }
            catch (Exception e)
            {
                throw new Exception("Exception aligning clone", e);
            }

            polynucleotides = Converter.ToPolynucleotideCharCollection(members);

            if (polynucleotides.Count > 2)
            {
                string options = "R1=0.95 5;O=" + polynucleotides.Count + ";";
                if (!quicktree)
                {
                    options += "S;";
                }
                string[] input = PhylipWrapper.RunDNAML(polynucleotides, options);
                newick = input[0];
                newick = rerootNewick(newick);
            }
            else
            {
                this.muFreq = 0;
                List<string> names = members.GetNames();
                for (int i = 0; i < members.MaxLength; ++i)
                {
                    this.muFreq += NucleotideBytes.AreConsistent(members[names[0]].Seq[i], members[names[1]].Seq[i]) ? 0 : 1;
                }
                this.muFreq = (this.muFreq + 1) / (members.MaxLength + 20); // (+ 1) is Laplace's rule of succession, (+20) is for regularization
                members.RemoveMember(names[1]);
                // The mismatch fraction itself is the branch length here, with no distance
                // conversion as in Process.
                newick = this.makePalmTreeString<byte>(members, muFreq);
            }
            inputTree = this.placeSequencesOnTree(newick, members);
            // Align the 2nd time with exception penalty because second time is for keeps, and the tree has changed
            Polynucleotide<double[]> newUCA;
            try
            {
                // Only the MDL side effect matters: alignClone sets this.MDL, which is returned
                // below.
                this.alignClone(inputTree, out newUCA, false, priorPMF);
            }
            catch (Exception e)
            {
                throw new Exception("Exception aligning clone", e);
            }
            return this.MDL;
        }

        /// <summary>
        /// Computes, for each leaf, the normalized Hamming distance (fraction of
        /// mismatches) to the root.  Think of this as a 1 bp VDJ mutation
        /// frequency measure.
        /// </summary>
        public Dictionary<string, double> GetMutationFrequencies(Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> posteriors)
        {
            // Requires the posteriors to hold a node with no parent; that node's PMF sequence is
            // the reference for every leaf.
            Dictionary<string, double> output = new Dictionary<string, double>();
            Polynucleotide<double[]> ancestor = null;
            // Only the first parentless key found is used, and the loop stops there.
            foreach (var key in posteriors.Keys)
            {
                if (key.Parent == null)
                {
                    ancestor = posteriors[key];
                    break;
                }
            }

            foreach (var key in posteriors.Keys)
            {
                if (key.Children.Count == 0) // leaves
                {
                    // The GenHamming result is divided by the leaf's sequence length. For example,
                    // 4 over a 200-site leaf gives 0.02. A repeated leaf name makes Add throw.
                    output.Add(key.Name, Bayeserizer.GenHamming(ancestor, posteriors[key]) / posteriors[key].Seq.Length);
                }
            }
            return output;
        }

        /// <summary>
        /// Paired inference. Heavy and light chains are first aligned separately on one heavy-based
        /// palm tree. A tree is then built from their concatenation, and each chain is realigned on
        /// that shared tree with its own prior (priorPMF for heavy, priorPMF2 for light). MDL
        /// becomes the sum of the two chains' MDLs.
        /// </summary>
        public void Process(PolynucleotideCollection<char> heavyChains, PolynucleotideCollection<char> lightChains,
            double branchLength, bool flattenLibraries, bool quicktree)
        {
            this.initializeArrays();

            // Only heavy names are checked. Light sequences with names not among the heavy ones
            // are not rejected here.
            foreach (var heavyChain in heavyChains)
            {
                if (!lightChains.Contains(heavyChain.Name))
                {
                    throw new ArgumentException("The heavy and light chain sequences must share common names.");
                }
            }

            // Built from the heavy names and reused as is for the light members, which is why the
            // names must match.
            newick = this.makePalmTreeString<char>(heavyChains, branchLength);

            // alignClone reads the chain field. It is forced to Heavy for heavy work and restored
            // on every exit path, including the early return and the catch.
            ChainType savedChain = chain;
            chain = ChainType.Heavy;
		    PolynucleotideCollection<byte> members = Converter.ToPolynucleotideByteCollection(heavyChains);
            Tree<Polynucleotide<byte>> inputTree = this.placeSequencesOnTree(newick, members);
            // Align the first time without exception penalty because re-alignment necessary and exc penalty not saved
            Polynucleotide<double[]> plquery; // though it could be passed out by alignClone, better to have this here
            Polynucleotide<double[]> uca;
            try
            {
                uca = this.alignClone(inputTree, out plquery, flattenLibraries, priorPMF);
                if (uca.Seq.Length == 0) { chain = savedChain; return; }
                this.alignAndTrim(plquery, uca, members);
                members.AddMember(Converter.ToPolynucleotideByte(uca));
            }
            catch (Exception e) { chain = savedChain; throw new Exception("Exception aligning clone", e); }

			// The light pass runs with the chain given at construction, so that value decides how
			// light sequences are parsed.
			chain = savedChain;
            PolynucleotideCollection<byte> lMembers = Converter.ToPolynucleotideByteCollection(lightChains);
            Tree<Polynucleotide<byte>> lInputTree = this.placeSequencesOnTree(newick, lMembers);
            // Align the first time without exception penalty because re-alignment necessary and exc penalty not saved
            Polynucleotide<double[]> lPLQuery; // though it could be passed out by alignClone, better to have this here
            Polynucleotide<double[]> lUCA;
            try
            {
                lUCA = this.alignClone(lInputTree, out lPLQuery, flattenLibraries, priorPMF2);
                if (lUCA.Seq.Length == 0) { return; }
                this.alignAndTrim(lPLQuery, lUCA, lMembers);
                lMembers.AddMember(Converter.ToPolynucleotideByte(lUCA));
            }
            catch (Exception e) { throw new Exception("Exception aligning clone", e); }

            // Each name gets one byte array as long as a heavy and a light sequence together:
            // heavy sites first, then light. Both UCAs were added under the same name, so they
            // concatenate into one row too.
            Dictionary<String, Byte[]> totMembers = new Dictionary<String,byte[]>();
            foreach (Polynucleotide<byte> hm in members) // initialize answer as a copy of heavy member list, then add light members (the hard way)
            {
                totMembers.Add(hm.Name, new byte[members.MaxLength + lMembers.MaxLength]);
            }
            foreach (Polynucleotide<byte> hm in members)
            {
                if (totMembers.ContainsKey(hm.Name))
                {
                    // lMembers is indexed by the heavy name, so every heavy name, including the
                    // added UCA, must also exist among the light members.
                    Array.Copy(members[hm.Name].Seq, 0, totMembers[hm.Name], 0, members.MaxLength);
                    Array.Copy(lMembers[hm.Name].Seq, 0, totMembers[hm.Name], members.MaxLength, lMembers.MaxLength);
                }
            }

            // One character per concatenated site, '1' for heavy and '2' for light. It is passed
            // to DNAML with the C=2 option, which carries the two relative rates. For example, 300
            // heavy and 100 light sites give 300 ones followed by 100 twos.
            StringBuilder gaps = new StringBuilder();
            for (int i = 0; i < members.MaxLength; ++i)
            {
                gaps.Append('1');
            }
            for (int i = 0; i < lMembers.MaxLength; ++i)
            {
                gaps.Append('2');
            }

            double totalMDL = 0;
            //////// discover tree using both heavy and light chains simultaneously, taking advantage
            //////// of the fact that a relationship indel is a relationship indel, whether in heavy or light
            //////// chain
            PolynucleotideCollection<char> totMembersChar;
            // Counts heavy members only, UCA included. Three or more use the joint DNAML tree;
            // otherwise each chain gets its own one-leaf tree.
            if (members.Count > 2)
            {
                totMembersChar = new PolynucleotideCollection<char>();
                foreach (var hpl in totMembers)
                {
                    totMembersChar.AddMember(new Polynucleotide<char>(hpl.Key, Converter.ToChars(hpl.Value)));
                }
                string options = "R1=0.95 5;O=" + totMembersChar.Count + ";C=2 " + this.heavyChainRelativeRate.ToString() + " " +  this.lightChainRelativeRate.ToString() + ";";
                if (!quicktree)
                {
                    options += "S;";
                }

                string[] input = PhylipWrapper.RunDNAML(totMembersChar, options, gaps.ToString());
                newick = input[0];
                newick = rerootNewick(newick);
                // since aligning heavy and light simultaneously goes badly, repeat alignment and discovery of MRCA separately for heavy and light
                // heavy
                inputTree = this.placeSequencesOnTree(newick, members);
                // The shared tree is used to realign heavy alone. Only the topology and lengths
                // come from the joint run.
                Polynucleotide<double[]> answerHeavyUCA, newHeavyInputUCA;
                try
                {
                    // Set explicitly because the light first pass above left chain at savedChain.
                    this.chain = ChainType.Heavy;
                    newHeavyInputUCA = this.alignClone(inputTree, out answerHeavyUCA, flattenLibraries, priorPMF);
                    if (this.alignAndTrim(answerHeavyUCA, newHeavyInputUCA, members)) // new alignment means new newUCA
                    {
                        inputTree = this.placeSequencesOnTree(newick, members);
                    }
                    this.HNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.HNodePosteriors.Add(inputTree, newHeavyInputUCA);
                }
                catch (Exception e) { this.chain = savedChain; throw new Exception("Exception aligning clone", e); }
                // alignClone just set MDL for the heavy chain. It is kept here before the light
                // alignment overwrites it.
                totalMDL = this.MDL; // both normal heavy and pseudo-chain processing score into this
                // light
                lInputTree = this.placeSequencesOnTree(this.newick, lMembers);
                Polynucleotide<double[]> answerLightUCA, newLightInputUCA;
                try
                {
                    // Switching back before the light alignment makes it parse with the
                    // constructor's chain and score with priorPMF2.
                    this.chain = savedChain;
                    newLightInputUCA = this.alignClone(lInputTree, out answerLightUCA, flattenLibraries, priorPMF2);
                    if (this.alignAndTrim(answerLightUCA, newLightInputUCA, lMembers)) // new alignment means new newUCA
                    {
                        lInputTree = this.placeSequencesOnTree(newick, lMembers);
                    }
                    this.LNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.LNodePosteriors.Add(lInputTree, newLightInputUCA);
                }
                catch (Exception e) { throw new Exception("Exception aligning clone", e); }
                totalMDL += this.MDL; // both normal heavy and pseudo-chain processing score into this
            }
            else
            {
                // Two-member case: the mismatch fraction between the first two heavy members
                // becomes the single branch length. It is used directly, with no distance
                // conversion.
                this.muFreq = 0;
                List<string> names = members.GetNames();
                for (int i = 0; i < members.MaxLength; ++i)
                {
                    this.muFreq += NucleotideBytes.AreConsistent(members[names[0]].Seq[i], members[names[1]].Seq[i]) ? 0 : 1;
                }
                this.muFreq = (this.muFreq + 1) / (members.MaxLength + 20); // (+ 1) is Laplace's rule of succession, (+20) is for regularization
                members.RemoveMember(names[1]);
                // With one remaining member named "a" and muFreq 0.033, this gives
                // "(a:0.033)UCA;".
                newick = "(" + names[0] + ":" + this.muFreq.ToString() + ")UCA;";
                inputTree = this.placeSequencesOnTree(newick, members);
                Polynucleotide<double[]> answerHeavyUCA, newHeavyInputUCA;
                try
                {
                    this.chain = ChainType.Heavy;
                    newHeavyInputUCA = this.alignClone(inputTree, out answerHeavyUCA, flattenLibraries, priorPMF);
                    if (this.alignAndTrim(answerHeavyUCA, newHeavyInputUCA, members)) // new alignment means new newUCA
                    {
                        inputTree = this.placeSequencesOnTree(newick, members);
                    }
                    this.HNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.HNodePosteriors.Add(inputTree, newHeavyInputUCA);
                }
                catch (Exception e) { this.chain = savedChain; throw new Exception("Exception aligning clone", e); }
                // The heavy MDL is stored before the light pass overwrites this.MDL.
                totalMDL = this.MDL; // both normal heavy and pseudo-chain processing score into this
                // light
                this.muFreq = 0;
                // The light chain gets its own mismatch count and its own one-leaf tree. That
                // light tree replaces newick, but newick is overwritten from the heavy tree at the
                // end.
                names = lMembers.GetNames();
                for (int i = 0; i < lMembers.MaxLength; ++i)
                {
                    this.muFreq += NucleotideBytes.AreConsistent(lMembers[names[0]].Seq[i], lMembers[names[1]].Seq[i]) ? 0 : 1;
                }
                this.muFreq = (this.muFreq + 1) / (lMembers.MaxLength + 20); // (+ 1) is Laplace's rule of succession, (+20) is for regularization
                lMembers.RemoveMember(names[1]);
                newick = "(" + names[0] + ":" + this.muFreq.ToString() + ")UCA;";
                lInputTree = this.placeSequencesOnTree(newick, lMembers);
                Polynucleotide<double[]> answerLightUCA, newLightInputUCA;
                try
                {
                    this.chain = savedChain;
                    newLightInputUCA = this.alignClone(lInputTree, out answerLightUCA, flattenLibraries, priorPMF2);
                    if (this.alignAndTrim(answerLightUCA, newLightInputUCA, lMembers)) // new alignment means new newUCA
                    {
                        lInputTree = this.placeSequencesOnTree(newick, lMembers);
                    }
                    this.LNodePosteriors = new Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>>();
                    this.LNodePosteriors.Add(lInputTree, newLightInputUCA);
                }
                catch (Exception e) { throw new Exception("Exception aligning clone", e); }
                totalMDL += this.MDL; // both normal heavy and pseudo-chain processing score into this
            }
            // After this, MDL is heavy plus light, not the value from the last alignClone call.
            this.MDL = totalMDL;
            // Now, having determined tree, do thorough posterior processing
            Polynucleotide<double[]> posteriorUCA;
            // Posteriors are computed separately for each chain's tree, each into the dictionary
            // seeded with that chain's UCA above.
            var heavyLikenessDict = this.computeLikelihood(inputTree, out posteriorUCA, int.MaxValue);
            treeInferencer.ComputePosteriors(inputTree, heavyLikenessDict, HNodePosteriors);

            var lightLikenessDict = this.computeLikelihood(lInputTree, out posteriorUCA, int.MaxValue);
            treeInferencer.ComputePosteriors(lInputTree, lightLikenessDict, LNodePosteriors);

            // newick ends up as the heavy tree's descriptor. The light tree can differ in its
            // sequences, but here it came from the same string.
            newick = inputTree.GetDescriptor();
        }

        /// <summary>
        /// Writes the tree string left by the latest Process call.
        /// </summary>
        public void WriteTree(String filename)
        {
            using (StreamWriter sw = File.CreateText(filename))
            {
                sw.WriteLine(newick);
            }
        }

        /// <summary>
        /// One tab-separated row per parse scored in the most recent alignClone call. In the paired
        /// Process that is the light chain's second alignment.
        /// </summary>
        public void WriteParameters(String filename)
        {
            using (StreamWriter sw = File.CreateText(filename))
            {
                sw.WriteLine("Likelihood\tVGene\tDGene\tJGene\tRV\tRD1\tRD2\tRJ\tVDN\tDJN");
                // VDN and DJN are byte sequences, turned back into characters for output.
                for (int i = 0; i < recomb.LogLikelihoods.Count; ++i)
                {
                    sw.WriteLine(
                        recomb.LogLikelihoods[i].Score + "\t" +
                        recomb.LogLikelihoods[i].Item.VGeneSegmentName + "\t" +
                        recomb.LogLikelihoods[i].Item.DGeneSegmentName + "\t" +
                        recomb.LogLikelihoods[i].Item.JGeneSegmentName + "\t" +
                        recomb.LogLikelihoods[i].Item.RV + "\t" +
                        recomb.LogLikelihoods[i].Item.RD1 + "\t" +
                        recomb.LogLikelihoods[i].Item.RD2 + "\t" +
                        recomb.LogLikelihoods[i].Item.RJ + "\t" +
                        new String(Converter.ToChars(recomb.LogLikelihoods[i].Item.VDN)) + "\t" +
                        new String(Converter.ToChars(recomb.LogLikelihoods[i].Item.DJN))
                        );
                }
            }
        }

        /// <summary>
        /// Writes, for every node in the chosen dictionary, one row per PMF dimension and then an
        /// Error row. Columns are site indices taken from the first entry's length. An empty
        /// dictionary, as after an early return, gives an empty file.
        /// </summary>
        public void WritePosteriorPMFs(String filename, ChainType chain)
        {
            Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> dict;
            if (chain == ChainType.Heavy)
            {
                dict = this.HNodePosteriors;
            }
            else
            {
                dict = this.LNodePosteriors;
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                if (dict.Count == 0) { return; }
                sw.Write("Name\tBase");
                for (int i = 0; i < dict.First().Value.Seq.Length; ++i)
                {
                    sw.Write("\t" + i);
                }
                sw.WriteLine();

                foreach (var kvp in dict)
                {
                    for (int i = 0; i < NucleotidePMFs.Dim; ++i) // 5 bases per site (one is "gap")
                    {
                        // The symbol table is indexed by the single-bit code 2 to the power i, so
                        // dimension i prints as the character for code 1, 2, 4, 8 or 16.
                        sw.Write(kvp.Value.Name + "\t" + NucleotideChars.Symbols[(int)Math.Pow(2, i)]);
                        for (int j = 0; j < kvp.Value.Seq.Length; ++j)
                        {
                            sw.Write("\t" + kvp.Value.Seq[j][i].ToString("E3")); // scientific notation 3 sigfigs
                        }
                        sw.WriteLine();
                    }
                    // For a site with probabilities 0.9, 0.05, 0.05, 0, 0 the Error value is 1 -
                    // 0.9 = 0.1, written as 1.000E-001.
                    sw.Write(kvp.Value.Name + "\tError");
                    for (int j = 0; j < kvp.Value.Seq.Length; ++j)
                    {
                        sw.Write("\t" + (1 - kvp.Value.Seq[j].Max()).ToString("E3")); // one minus the highest probability at each site
                    }
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// Writes each node's PMF sequence as FASTA after Converter.ToPolynucleotideChar turns it
        /// into characters.
        /// </summary>
        public void WritePosteriorSequences(String filename, ChainType chain)
        {
            Dictionary<MMLib3.Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> dict;
            if (chain == ChainType.Heavy)
            {
                dict = this.HNodePosteriors;
            }
            else
            {
                dict = this.LNodePosteriors;
            }
            using (StreamWriter sw = File.CreateText(filename))
            {
                foreach (var kvp in dict)
                {
                    sw.WriteLine(Writer.WriteFasta(Converter.ToPolynucleotideChar(kvp.Value)));
                }
            }
        }

        /// <summary>
        /// Content from VRegion.LikeliHood();
        /// </summary>
        private Dictionary<Tree<Polynucleotide<byte>>, double[][]> computeLikelihood(Tree<Polynucleotide<byte>> tree, out Polynucleotide<double[]> plQuery, int cdr3S = int.MaxValue)
        {
            // treeInferencer fills one likelihood array per tree node. The root's entry is wrapped
            // as a sequence named "UCA" for alignment, and the whole map is returned for posterior
            // computation.
            Dictionary<MMLib3.Tree<Polynucleotide<byte>>, double[][]> dict = new Dictionary<MMLib3.Tree<Polynucleotide<byte>>, double[][]>();
            treeInferencer.ComputeLikelihood(tree, ref dict, cdr3S);
            plQuery = new Polynucleotide<double[]>("UCA", dict[tree]);
            return dict;
        }

        /// <summary>
        /// Replaces each name with its position index and returns a table mapping index back to
        /// original name. For example, names x and y give "0\tx\n1\ty\n".
        /// </summary>
        public static string Rename(PolynucleotideCollection<char> polynucleotides)
        {
            string output = string.Empty;
            string[] origName = new string[polynucleotides.Count];
            int i = 0;
            foreach (var polyn in polynucleotides)
            {
                origName[i] = polyn.Name;
                // Renames inside the collection being enumerated; the original name is kept in
                // origName first so the table can be built.
                polynucleotides.Rename(origName[i], i.ToString());
                ++i;
            }
            for (i = 0; i < origName.Length; ++i)
            {
                output += i + "\t" + origName[i] + "\n";
            }
            return output;
        }

        /// <summary>
        /// Gives each heavy chain and its paired light chain the same index name, so that the
        /// paired Process finds matching names. The pairings dictionary must have an entry for
        /// every heavy name, or its indexer throws.
        /// </summary>
        public static string Rename(PolynucleotideCollection<char> heavyChains, PolynucleotideCollection<char> lightChains, Dictionary<String, String> pairings)
        {
            string output = string.Empty;
            string[] origName = new string[heavyChains.Count];
            int i = 0;
            foreach (var polyn in heavyChains)
            {
                origName[i] = polyn.Name;
                // Done before the heavy rename, as the inline note says, since a light chain may
                // already carry the heavy chain's name.
                lightChains.Rename(pairings[origName[i]], i.ToString()); // do light the first time in case there is a name conflict
                heavyChains.Rename(origName[i], i.ToString());
                ++i;
            }
            for (i = 0; i < origName.Length; ++i)
            {
                // Different heavy and light names are written joined by '|'; identical ones are
                // written once.
                if (origName[i] != pairings[origName[i]])
                {
                    output += i + "\t" + origName[i] + "|" + pairings[origName[i]] + "\n";
                }
                else
                {
                    output += i + "\t" + origName[i] + "\n";
                }
            }
            return output;

        }




        /// <summary>
        /// Builds a two-level Newick string in which every member has branch length len. For
        /// members a and b with len 0.1: "((a:0.1,b:0.1):0.1)UCA;". With one member: "(a:0.1)UCA;".
        /// </summary>
        private string makePalmTreeString<T>(PolynucleotideCollection<T> pns, double len)
        {
            string output = "(";
            if (pns.Count > 1)
            {
                output += "(";
            }
            foreach (Polynucleotide<T> pn in pns)
            {
                output += pn.Name + ":" + len.ToString() + ",";
            }
            // Drops the trailing comma left by the loop.
            output = output.Substring(0, output.Length - 1);
            if (pns.Count > 1)
            {
                output += "):" + len.ToString(); // branch length equal to previous one for binary convention
            }
            // The root is named as the UCA it holds, as on the rerooted dnaml tree.
            output += ")UCA;";
            return output;
        }

        /// <summary>
        /// Like the other palm tree, but each leaf takes its length from the dictionary, the inner
        /// branch takes lcaLength, and the root is named "Root". Any member missing from the
        /// dictionary throws.
        /// </summary>
        private string makePalmTreeString<T>(PolynucleotideCollection<T> pns, double lcaLength, Dictionary<Polynucleotide<T>, double> lengths)
        {
            string output = "(";
            if (pns.Count > 1)
            {
                output += "(";
            }
            foreach (MMLib3.Polynucleotide<T> pn in pns)
            {
                if (!lengths.ContainsKey(pn))
                {
                    throw new ArgumentException("The lengths dictionary does not contain a key for " + pn.Name);
                }
                output += pn.Name + ":" + lengths[pn].ToString() + ",";
            }
            output = output.Substring(0, output.Length - 1);
            if (pns.Count > 1)
            {
                output += "):" + lcaLength.ToString(); // branch length equal to previous one for binary convention
            }
            output += ")Root;";
            return output;
        }

        /// <summary>
        /// Single-level star tree: every member hangs directly off the root with the same length.
        /// For a and b with 0.2: "(a:0.2,b:0.2)Root;".
        /// </summary>
        private string makeStarPhylogeny<T>(PolynucleotideCollection<T> pns, double len)
        {
            string output = "(";
            foreach (MMLib3.Polynucleotide<T> pn in pns)
            {
                output += pn.Name + ":" + len.ToString() + ",";
            }
            output = output.Substring(0, output.Length - 1);
            output += ")Root;";
            return output;
        }

        /// <summary>
        /// Star tree with per-member lengths; a member missing from the dictionary throws.
        /// </summary>
        private string makeStarPhylogeny<T>(PolynucleotideCollection<T> pns, Dictionary<Polynucleotide<T>, double> lengths)
        {
            string output = "(";
            foreach (Polynucleotide<T> pn in pns)
            {
                if (!lengths.ContainsKey(pn))
                {
                    throw new ArgumentException("The lengths dictionary does not contain a key for " + pn.Name);
                }
                output += pn.Name + ":" + lengths[pn].ToString() + ",";
            }
            output = output.Substring(0, output.Length - 1);
            output += ")Root;";
            return output;
        }

        /// <summary>
        /// Turns the leaf after the last comma into the named root. For example,
        /// "(a:1,b:2,UCA:0.5);" becomes "((a:1,b:2):0.5)UCA;": everything before that comma is
        /// grouped, and the leaf's branch length becomes the group's length.
        /// </summary>
        private string rerootNewick(string newick)
        {
            newick = newick.Replace("\r", String.Empty);
            newick = newick.Replace("\n", String.Empty);
            int i = newick.LastIndexOf(','); // assumes already rerooted between last 2 leaves
            // Line breaks were removed above, so the last comma is found in a single-line string.
            newick = "(" + newick.Substring(0, i) + ")" + newick.Substring(i+1, newick.Length - i - 1);
            // Every "UCA" label is removed before one is added at the end, so the final root label
            // appears exactly once.
            newick = newick.Replace("UCA", String.Empty);
            newick = newick.Substring(0,newick.Length - 1) + "UCA;"; // remove semicolon and restore it after the root name
            return newick;
        }

        /// <summary>
        /// Builds a tree from the Newick string and attaches sequences by trimmed name. It relabels
        /// internal nodes I1, I2 and so on, and gives the root an empty "UCA" sequence of the
        /// alignment length. Unequal lengths throw, and a repeated name makes the dictionary Add
        /// throw.
        /// </summary>
        private MMLib3.Tree<Polynucleotide<byte>> placeSequencesOnTree(string newick, PolynucleotideCollection<byte> polynucleotides)
        {
            if (!polynucleotides.HasUniformLength())
            {
                throw new ArgumentException("The polynucleotide sequences do not have uniform length.");
            }
            // Later steps read this field, so every placement resets it to the current member
            // length.
            this.alignmentLength = polynucleotides.MaxLength;
            Dictionary<String, Polynucleotide<byte>> dict = new Dictionary<string, Polynucleotide<byte>>();
            foreach (var pn in polynucleotides)
            {
                // Names are trimmed for lookup, so surrounding spaces in member names do not stop
                // a match.
                dict.Add(pn.Name.Trim(), pn);
            }
            TreeBuilder<Polynucleotide<byte>> treeBuilder = new TreeBuilder<Polynucleotide<byte>>();
            Tree<MMLib3.Polynucleotide<byte>> inputTree = treeBuilder.BuildTree(newick, null);
            
            // NBaubles is static on the Tree type, so it is reset before each Decorate; the reset
            // is shared by every tree of that type.
            MMLib3.Tree<MMLib3.Polynucleotide<byte>>.NBaubles = 0;
            MMLib3.Tree<MMLib3.Polynucleotide<byte>>.Decorate(inputTree, dict);

            // make internal nodes predefined
            List<MMLib3.Tree<MMLib3.Polynucleotide<byte>>> inodes = new List<MMLib3.Tree<MMLib3.Polynucleotide<byte>>>();
            MMLib3.Tree<MMLib3.Polynucleotide<byte>>.GetInternalNodes(inputTree, ref inodes);
            int j = 1;
            // Internal nodes get fresh names and zero-length contents, so no sequence data is
            // attached to them.
            foreach (MMLib3.Tree<MMLib3.Polynucleotide<byte>> node in inodes)
            {
                node.Name = "I" + j.ToString();
                node.Contents = new Polynucleotide<byte>(node.Name, 0);
                ++j;
            }
            // Set after the loop, so the root's contents are always a "UCA" sequence of the
            // alignment length, whatever the loop gave it.
            inputTree.Contents = new MMLib3.Polynucleotide<byte>("UCA", alignmentLength);


            return inputTree;
        }

        /// <summary>
        /// Scores rearrangement parses of the root likelihood and returns the top parse's PMF
        /// sequence, or an empty one when no parse scored. Side effects: it sets recomb,
        /// recomMaker, MDL and the H or L parameter keeper, and may change the first child's branch
        /// length.
        /// </summary>
        private Polynucleotide<double[]> alignClone(MMLib3.Tree<Polynucleotide<byte>> tree, out Polynucleotide<double[]> plquery, bool flattenLibraries, PMFOnRearrangementParameters thisPrior)
        {

            if (tree.Children.Count == 0)
            {
                throw new ArgumentException("The tree has no children.");
            }
            // The out value gives the root likelihood, whose length then sizes the
            // ParseController.
            computeLikelihood(tree, out plquery); // so query is now of the correct length
            // A zero length is raised to 0.000001 on the tree itself, so both the comparer and the
            // parse controller receive a nonzero branch length, and later uses of the tree see it
            // too.
            if (tree.Children[0].BranchLength == 0)
            {
                tree.Children[0].BranchLength = 0.000001;
            }
            LikelihoodByteComparer comparer = new LikelihoodByteComparer(tree.Children[0].BranchLength, this.gapScores);
            // All three score thresholds are the same parScoreThreshold, and the chain field
            // decides which chain's segments are parsed.
            ParseController<double[]> parseController = new ParseController<double[]>(plquery.Seq.Length, tree.Children[0].BranchLength, parScoreThreshold, parScoreThreshold, parScoreThreshold, this.chain, species, comparer, flattenLibraries, false);

            ParsedARFactors<double[], byte> parsed = parseController.Parse(plquery, this.chain);
            this.recomb = new Recombinator<double[], byte>(this.parScoreThreshold);

            // The score array comes from the unnormalized likelihood; the normalized deep copy
            // leaves plquery itself unchanged for the caller's alignAndTrim.
            double[] fromArray = LikelihoodByteComparer.ScoreArray(plquery);
            Polynucleotide<double[]> normalizedPLQuery = Utilities.DeepCopy(plquery);
            Utilities.Normalize(normalizedPLQuery);
            recomb.ComputeLogLikelihood(parsed, fromArray, normalizedPLQuery);
            // The parse scores go to the keeper for the current chain, so the heavy and light runs
            // in the paired Process keep separate keepers.
            if (this.chain == ChainType.Heavy)
            {
                this.HRearrParams = recomb.LogLikelihoods;
            }
            else
            {
                this.LRearrParams = recomb.LogLikelihoods;
            }
            // MDL is computed before the empty check, so even an empty result updates this.MDL.
            this.MDL = RearrangementParameters.GetMDL(recomb.LogLikelihoods, thisPrior);
            // Callers test for the zero-length result rather than null.
            if (recomb.LogLikelihoods.TopItem == null)
            {
                return new Polynucleotide<double[]>("UCA", new double[0][]);
            }
            else
            {
                // Now that the recombination parameters have been determined, proceed to create the sequence
                this.recomMaker = new RecombinationMaker(parseController.GSLCollection, thisPrior);
                Polynucleotide<double[]> answer = new Polynucleotide<double[]>("UCA", recomMaker.MakePMFSequence(recomb.LogLikelihoods.TopItem));
                return answer;
            }
        }


        /// <summary>
        /// Part of simultaneous alignment and recombination process
        /// </summary>
        /// <param name="plquery"></param>
        /// <param name="uca"></param>
        private Boolean alignAndTrim(Polynucleotide<double[]> plquery, Polynucleotide<double[]> uca, PolynucleotideCollection<byte> query)
        {
            // Aligns the root likelihood against the UCA PMF with muFreq and the gap scores, then
            // rewrites the UCA and every member to match that alignment. It returns false only
            // when nothing needs changing.
            LikelihoodPMFComparer lprComparer = new LikelihoodPMFComparer(plquery, uca, this.muFreq, this.gapScores);

            PairwiseAligner<double[], double[]> lprAligner = new PairwiseAligner<double[], double[]>(lprComparer);
            // The score matrix is filled first and then read back by TraceBack.
            int[] lprS = lprAligner.FillScoreMatrix(false);

            // Each pair.Index entry is a (member position, UCA position) column, where a negative
            // value marks a gap on that side.
            PolynucleotidePair<double[], double[]> pair = lprAligner.TraceBack(lprS);

            // The early exit needs both conditions: both sides start at 0 and end at their last
            // position, and no column has a gap. Only then is the expensive rebuild skipped and
            // false returned.
            bool relationshipIndel = true;

            // Some or all of the sequences may need to be remapped.
            // If nothing to remap, don't want to do recalc because that is expensive.
            if ((pair.Index[0][0] == 0 && pair.Index[0][1] == 0) && (pair.Index[pair.Index.Length - 1][0] == query.MaxLength - 1 && pair.Index[pair.Index.Length - 1][1] == (uca.Seq.Length - 1)))
            {
                for (int i = 0; i < pair.Index.Length; i++)
                {
                    if (pair.Index[i][0] < 0 || pair.Index[i][1] < 0)
                    {
                        relationshipIndel = false; // need to force recalculation because 5' indel was also a relationship indel
                        break;
                    }
                }
                if (relationshipIndel)
                {
                    return false;    // fine as is - don't save.
                }
            }
            // Rebuilt sequences collect here, one list per member, in the collection's enumeration
            // order.
            List<double[]> newUCA = new List<double[]>();
            List<byte>[] newQuery = new List<byte>[query.Count];
            for (int i = 0; i < query.Count; ++i)
            {
                newQuery[i] = new List<byte>();
            }
            // When both sides start after position 0, the shorter offset's worth of positions just
            // before the alignment is kept. For example, a first column (3, 1) keeps member
            // position 2 and UCA position 0, and drops member positions 0 and 1.
            if (pair.Index[0][0] > 0 && pair.Index[0][1] > 0)
            {
                int min = -Math.Min(pair.Index[0][0], pair.Index[0][1]);
                for (int i = min; i < 0; i++)
                {
                    newUCA.Add(uca.Seq[i + pair.Index[0][1]]);
                    int k = 0;
                    foreach (Polynucleotide<byte> ploquery in query)
                    {
                        newQuery[k++].Add(ploquery.Seq[i + pair.Index[0][0]]);
                    }
                }
            }
            // Every member gets the same column, because the alignment uses the root likelihood,
            // which stands for all members at once.
            for (int i = 0; i < pair.Index.Length; i++)
            {
                if (pair.Index[i][0] > -1)
                {
                    int j = 0;
                    foreach (Polynucleotide<byte> ploquery in query)
                    {
                        newQuery[j++].Add(ploquery.Seq[pair.Index[i][0]]);
                    }
                }
                else
                {
                    // Byte 16 is inserted into every member wherever the UCA has a position the
                    // members lack.
                    for (int j = 0; j < query.Count; ++j)
                    {
                        newQuery[j].Add(16); // gap
                    }
                }
                if (pair.Index[i][1] > -1)
                {
                    newUCA.Add(uca.Seq[pair.Index[i][1]]);
                }
                else
                {
                    // A UCA gap column puts all probability on the fifth entry, the gap, matching
                    // the PMF layout written by WritePosteriorPMFs.
                    newUCA.Add(new double[] { 0, 0, 0, 0, 1 });
                }
            }
            // Same rule at the 3' end. For members of length 10, a UCA of length 8 and a last
            // column (7, 6): max = min(3, 2) - 1 = 1. So member position 8 and UCA position 7 are
            // added, and member position 9 is dropped.
            if (query.MaxLength > pair.Index[pair.Index.Length - 1][0] + 1 && (uca.Seq.Length > pair.Index[pair.Index.Length - 1][1] + 1))
            {
                int max = Math.Min(query.MaxLength - pair.Index[pair.Index.Length - 1][0], uca.Seq.Length - pair.Index[pair.Index.Length - 1][1]) - 1;
                for (int i = 1; i <= max; i++)
                {
                    newUCA.Add(uca.Seq[i + pair.Index[pair.Index.Length - 1][1]]);
                    int k = 0;
                    foreach (Polynucleotide<byte> ploquery in query)
                    {
                        newQuery[k++].Add(ploquery.Seq[i + pair.Index[pair.Index.Length - 1][0]]);
                    }
                }
            }
            // The UCA is changed in place, so the caller's uca object now holds the aligned
            // sequence.
            uca.Seq = newUCA.ToArray();
            List<String> qnames = query.GetNames();
            // Members are removed and re-added by name in GetNames order, pairing each with
            // newQuery[i]. This assumes GetNames follows the same order as the enumeration used to
            // fill the lists.
            for (int i = 0; i < qnames.Count; ++i)
            {
                query.RemoveMember(qnames[i]);
                query.AddMember(new Polynucleotide<byte>(qnames[i], newQuery[i].ToArray()));
            }
            // True tells callers that the stored sequences changed and the tree must be rebuilt
            // from them.
            return true;
        }
    }
}
