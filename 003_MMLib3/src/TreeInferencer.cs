/*
 * Infers ancestral nucleotide distributions on a tree using a substitution model. A bottom-up pass
 * sends each child's per-position likelihood vector through the model for its branch length and
 * multiplies the results over children. A top-down pass then turns these into posteriors, starting
 * from a root posterior the caller supplies. The multi-position ComputeLikelihood must run before
 * ComputePosteriors: it fills the likelihood dictionary and stores cdr3S, the position from which
 * both passes double branch lengths.
 */
using System;
using System.Collections.Generic;

namespace MMLib3
{
    public class TreeInferencer
    {
        NucleotideEvolutionModel model;
        public TreeInferencer(NucleotideEvolutionModel model)
        {
            this.model = model;
        }
        /// <summary>
        /// Follows first children down to a leaf and uses that leaf's length for the whole tree, so
        /// every leaf is expected to have the same length.
        /// </summary>
        private static int sequenceLength(Tree<Polynucleotide<byte>> tree)
        {
            if (tree.Children.Count == 0)
            {
                return tree.Contents.Seq.Length;
            }
            else
            {
                return sequenceLength(tree.Children[0]);
            }
        }

        /// <summary>
        /// Pruning for the single column iPos. At a leaf the ref array is replaced by the leaf's
        /// PMF; at an inner node it is filled in place, so the caller must pass an array of
        /// NucleotidePMFs.Dim entries. Branch lengths are scaled by whatever value
        /// branchLengthMultiplier currently holds.
        /// </summary>
        public void ComputeLikelihood(Tree<Polynucleotide<byte>> tree, int iPos, ref double[] likelihood)
        {
            if (tree.Children.Count == 0)
            {
                likelihood = Converter.ToPMF(tree.Contents.Seq[iPos]);
                return;
            }
            else
            {
                Dictionary<Tree<Polynucleotide<byte>>, double[]> branchLikelyhoods = new Dictionary<Tree<Polynucleotide<byte>>, double[]>();
                double[] childLikelihood;
                foreach (var branch in tree.Children)
                {
                    childLikelihood = new double[NucleotidePMFs.Dim];
                    ComputeLikelihood(branch, iPos, ref childLikelihood);
                    branchLikelyhoods.Add(branch, new double[NucleotidePMFs.Dim]);
                    for (int destinationNucleotide = 0; destinationNucleotide < NucleotidePMFs.Dim; destinationNucleotide++)
                    {
                        branchLikelyhoods[branch][destinationNucleotide] = 0;
                        for (int originNucleotide = 0; originNucleotide < NucleotidePMFs.Dim; originNucleotide++)
                        {
                            // Message to the parent: for each parent state d, the sum over child
                            // states o of the child likelihood times TransitionProbability(d, o)
                            // over the scaled branch.
                            branchLikelyhoods[branch][destinationNucleotide] +=
                                childLikelihood[originNucleotide] * this.model.TransitionProbability(destinationNucleotide, originNucleotide, branch.BranchLength * branchLengthMultiplier);
                        }
                    }
                }
                // Children are independent given this node's state, so their messages are
                // multiplied.
                for (int nucleotide = 0; nucleotide < NucleotidePMFs.Dim; nucleotide++)
                {
                    likelihood[nucleotide] = 1;
                    foreach (var branch in tree.Children)
                    {
                        likelihood[nucleotide] *= branchLikelyhoods[branch][nucleotide];
                    }
                }
                return;
            }
        }
        /// <summary>
        /// Post-order pass that adds one entry per node. Dictionary.Add throws if a node already
        /// has an entry, so pass a dictionary that holds no nodes of this tree.
        /// </summary>
        public void ComputeLikelihood(Tree<Polynucleotide<byte>> tree, ref Dictionary<Tree<Polynucleotide<byte>>, double[][]> likelihood, int cdr3S)
        {
            this.cdr3S = cdr3S;
            int length = sequenceLength(tree);
            if (tree.Children.Count == 0)
            {
                double[][] nodeLikelihoods = Converter.ToPMFs(tree.Contents.Seq);
                likelihood.Add(tree, nodeLikelihoods);
                return;
            }
            else
            {
                double[][] nodeLikelihoods = new double[length][];
                Dictionary<Tree<Polynucleotide<byte>>, double[,]> branchLikelyhoods = new Dictionary<Tree<Polynucleotide<byte>>, double[,]>();
                double[,] branchLikelihood;
                foreach (var branch in tree.Children)
                {
                    this.ComputeLikelihood(branch, ref likelihood, cdr3S);
                    branchLikelihood = new double[length, NucleotidePMFs.Dim];
                    for (int iPos = 0; iPos < length; iPos++)
                    {
                        // Branch lengths are doubled from cdr3S onward; the default int.MaxValue
                        // leaves them all single.
                        if (iPos >= cdr3S)
                        {
                            branchLengthMultiplier = 2;
                        }
                        else
                        {
                            branchLengthMultiplier = 1;
                        }
                        for (int destinationNucleotide = 0; destinationNucleotide < NucleotidePMFs.Dim; destinationNucleotide++)
                        {
                            for (int originNucleotide = 0; originNucleotide < NucleotidePMFs.Dim; originNucleotide++)
                            {
                                // branchLikelihood starts at zero when the array is created, so
                                // this running sum needs no reset.
                                branchLikelihood[iPos, destinationNucleotide] += likelihood[branch][iPos][originNucleotide] * this.model.TransitionProbability(destinationNucleotide, originNucleotide, branch.BranchLength * branchLengthMultiplier);
                            }
                        }
                    }
                    branchLikelyhoods.Add(branch, branchLikelihood);
                    // Reset so the single-position overload sees a multiplier of 1 after this
                    // pass.
                    branchLengthMultiplier = 1;
                }
                {
                    for (int iPos = 0; iPos < length; iPos++)
                    {
                        double[] nodeLikelihood = new double[NucleotidePMFs.Dim];
                        for (int destinationNucleotide = 0; destinationNucleotide < NucleotidePMFs.Dim; destinationNucleotide++)
                        {
                            nodeLikelihood[destinationNucleotide] = 1;
                            foreach (var branch in tree.Children)
                            {
                                nodeLikelihood[destinationNucleotide] *= branchLikelyhoods[branch][iPos, destinationNucleotide];
                            }
                        }
                        nodeLikelihoods[iPos] = nodeLikelihood;
                    }
                }
                likelihood.Add(tree, nodeLikelihoods);
                return;
            }
        }
        /// <summary>
        /// Top-down pass: the root's posterior must be seeded in posteriors beforehand, because
        /// every other node reads its parent's entry. Branch lengths are doubled from the cdr3S of
        /// the last likelihood pass onward, as they were there.
        /// </summary>
        public void ComputePosteriors(Tree<Polynucleotide<byte>> tree, Dictionary<Tree<Polynucleotide<byte>>, double[][]> likelihood, Dictionary<Tree<Polynucleotide<byte>>, Polynucleotide<double[]>> posteriors)
        {
            // Nodes that already hold a posterior, such as the seeded root, are not recomputed,
            // but their children are still visited.
            if (!posteriors.ContainsKey(tree))
            {
                // A zero-length branch copies the parent's posterior in full (deep copy) under
                // this node's own name.
                if (tree.BranchLength == 0)
                {
                    Polynucleotide<double[]> posterior = Utilities.DeepCopy(posteriors[tree.Parent]);
                    posterior.Name = tree.Contents.Name;
                    posteriors.Add(tree, posterior);
                }
                else
                {
                    int length = sequenceLength(tree);
                    Polynucleotide<double[]> posterior = new Polynucleotide<double[]>(tree.Contents.Name, length);
                    for (int iPos = 0; iPos < length; iPos++)
                    {
                        double multiplier = iPos >= cdr3S ? 2 : 1;
                        // p_i1i[j, i] is the likelihood of this node's state j times the model
                        // entry for (j, i) over the scaled branch, normalised over j. A column
                        // whose sum is zero yields NaN entries.
                        double[,] p_i1i = new double[NucleotidePMFs.Dim, NucleotidePMFs.Dim];
                        for (int i = 0; i < NucleotidePMFs.Dim; i++)
                        {
                            double localSum = 0;
                            for (int j = 0; j < NucleotidePMFs.Dim; j++)
                            {
                                localSum += likelihood[tree][iPos][j] * this.model.TransitionProbability(j, i, tree.BranchLength * multiplier);
                            }
                            for (int j = 0; j < NucleotidePMFs.Dim; j++)
                            {
                                p_i1i[j, i] = (likelihood[tree][iPos][j] * this.model.TransitionProbability(j, i, tree.BranchLength * multiplier)) / localSum;
                            }
                        }
                        // tPosterior[i] sums p_i1i[i, j] times the parent's posterior for j. If
                        // the parent is certain of state 0, the result is column 0 of p_i1i.
                        double[] tPosterior = new double[NucleotidePMFs.Dim];
                        for (int i = 0; i < NucleotidePMFs.Dim; i++)
                        {
                            for (int j = 0; j < NucleotidePMFs.Dim; j++)
                            {
                                tPosterior[i] += p_i1i[i, j] * posteriors[tree.Parent].Seq[iPos][j];
                            }
                        }
                        posterior.Seq[iPos] = tPosterior;
                    }
                    posteriors.Add(tree, posterior);
                }
            }
            foreach (var branch in tree.Children)
            {
                this.ComputePosteriors(branch, likelihood, posteriors);
            }

        }

        /// <summary>
        /// Visits every node depth first. Each node with a parent and contents is paired with its
        /// parent's contents and passed to MutationFinder.GetMutations with zero for the three
        /// numeric arguments.
        /// </summary>
        public void CollectMutations(Tree<Polynucleotide<byte>> tree, Dictionary<string, MutationList> mutations)
        {
            if ((tree.Parent != null) && (tree.Contents != null))
            {
                PolynucleotidePair<byte, byte> pair = new PolynucleotidePair<byte, byte>(tree.Contents, tree.Parent.Contents);
                MutationFinder.GetMutations(pair, 0, 0, 0);
            }
            foreach (var child in tree.Children)
            {
                CollectMutations(child, mutations);
            }
        }

        private static void decorateLeavesWithGaps(Tree<Polynucleotide<byte>> tree)
        {
            if (tree.Children.Count == 0)
            {
                // Each leaf is replaced by an unnamed one-base sequence holding byte 16, the code
                // ToByte gives for a gap; inner nodes keep their contents.
                tree.Contents = new Polynucleotide<byte>("", new byte[] { 16 });
                return;
            }
            else
            {
                for (int i = 0; i < tree.Children.Count; i++)
                {
                    decorateLeavesWithGaps(tree.Children[i]);
                }
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance. The multi-position pass sets it per
        /// position and resets it to 1 after each branch.
        /// </summary>
        static private double branchLengthMultiplier = 1.0;
        /// <summary>
        /// First position of the CDR3 in the last likelihood pass.
        /// </summary>
        private int cdr3S = int.MaxValue;
    }
}
