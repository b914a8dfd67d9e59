/*
 * Scores a block of named single-chain sequences. MDL takes the block's members out of
 * Polynucleotides and optionally aligns them with Clustal Omega. It then runs UCA inference under
 * a Jukes–Cantor model built from RI.ProbMutation and returns the negated description length. The
 * constructor does not set UseMultipleSequenceAlignment or QuickTree, so both stay false unless
 * the caller sets them before calling MDL.
 */
using System;
using System.Collections.Generic;
using ARPPLib;
using MMLib3;
using TBKMath;
using System.IO;

namespace WinARPP
{
    public class CloneBundleOneChain
    {
        public PolynucleotideCollection<char> Polynucleotides;
        public PMFOnRearrangementParameters PriorOnPMFs;

        public ChainType ChainType;

        public bool UseMultipleSequenceAlignment;
        public DirectoryInfo OutputPath;

        public bool QuickTree;

        public RunInfo RI;
        public CloneBundleOneChain(RunInfo ri, PolynucleotideCollection<char> polynucleotides,
            PMFOnRearrangementParameters priorOnPMFs)
        {
            PriorOnPMFs = priorOnPMFs;
            Polynucleotides = polynucleotides;
            RI = ri;
        }

        //Custom MDL function for kinship analysis
        public double MDL(HashSet<string> block)
        {
            // An empty block scores 0 and skips model building and inference.
            if (block.Count == 0) return 0;
            
            double distance = JCEvolutionModel.ProbabilityToDistance(RI.ProbMutation);
            var evModel = new JCEvolutionModel(distance);
            var ucaInferrer = new UCAInferrer(RI,
                evModel, PriorOnPMFs, null);

            var chain = new PolynucleotideCollection<char>();
            foreach (var s in block) chain.AddMember(Polynucleotides[s]);
            // A lone sequence is never sent for alignment.
            if (chain.Count > 1 && UseMultipleSequenceAlignment)
            {
                try
                {
                    chain = MMLib3.ClustalWrapper.RunClustalOmega(chain);
                }
                catch { throw new Exception("ClustalOmega failed on " + chain.Name); }
            }

            ucaInferrer.Process(chain,
                distance, RI.FlattenedLibraries, QuickTree);

            // Negated so that a shorter description yields a higher score.
            return -ucaInferrer.MDL;
        }
    }
}
