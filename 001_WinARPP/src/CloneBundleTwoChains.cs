/*
 * Scores a block of reads that each carry a heavy and a light chain. MDL looks up every name in
 * both collections and optionally aligns each chain set separately with Clustal Omega. It then
 * runs paired UCA inference under a Jukes–Cantor model from RI.ProbMutation and returns the
 * negated description length. LightChainType chooses the kappa or lambda prior and is written into
 * the shared RunInfo on each call. Alignment starts on and QuickTree starts off.
 */
using System;
using System.Collections.Generic;
using ARPPLib;
using MMLib3;
using TBKMath;
using System.IO;

namespace WinARPP
{
    public class CloneBundleTwoChains
    {
        public PolynucleotideCollection<char> allHeavyChains;
        public PolynucleotideCollection<char> allLightChains;

        public PMFOnRearrangementParameters heavyPrior;
        public PMFOnRearrangementParameters kappaPrior;
        public PMFOnRearrangementParameters lambdaPrior;

        public ChainType LightChainType;

        public bool UseMultipleSequenceAlignment;
        public DirectoryInfo OutputPath;

        public bool QuickTree;

        public RunInfo RI;
        public CloneBundleTwoChains(RunInfo ri, PolynucleotideCollection<char> allHeavyChains,
            PolynucleotideCollection<char> allLightChains,
            PMFOnRearrangementParameters heavyPrior,
            PMFOnRearrangementParameters kappaPrior,
            PMFOnRearrangementParameters lambdaPrior)
        {
            this.allHeavyChains = allHeavyChains;
            this.allLightChains = allLightChains;
            this.heavyPrior = heavyPrior;
            this.kappaPrior = kappaPrior;
            this.lambdaPrior = lambdaPrior;
            RI = ri;
            UseMultipleSequenceAlignment = true;
            QuickTree = false;
        }

        //Custom MDL function for kinship analysis
        public double MDL(HashSet<string> block)
        {
            // An empty block scores 0 before any prior or model is chosen.
            if (block.Count == 0) return 0;
            double distance = JCEvolutionModel.ProbabilityToDistance(RI.ProbMutation);
            var evModel = new JCEvolutionModel(distance);
            // Writes into the RunInfo given to the constructor, so every other holder of that
            // object sees this chain type too.
            RI.Chain = LightChainType;
            // Any value other than Kappa selects the lambda prior.
            var lightPrior = LightChainType == ChainType.Kappa ? kappaPrior : lambdaPrior;
            var ucaInferrer = new UCAInferrer(RI,
                evModel, heavyPrior, lightPrior);

            PolynucleotideCollection<char> alignedHeavyChains = new PolynucleotideCollection<char>();
            PolynucleotideCollection<char> alignedLightChains = new PolynucleotideCollection<char>();
            
            // Heavy and light collections are both filled by enumerating the same block, so their
            // members are added in the same name order.
            foreach (var s in block) alignedHeavyChains.AddMember(allHeavyChains[s]);
            if (alignedHeavyChains.Count > 1 && UseMultipleSequenceAlignment)
            {
                try
                {
                    alignedHeavyChains = MMLib3.ClustalWrapper.RunClustalOmega(alignedHeavyChains);
                }
                catch { throw new Exception("ClustalOmega failed on " + alignedHeavyChains.Name); }
            }
            foreach (var s in block) alignedLightChains.AddMember(allLightChains[s]);
            if (alignedLightChains.Count > 1 && UseMultipleSequenceAlignment)
            {
                try
                {
                    alignedLightChains = MMLib3.ClustalWrapper.RunClustalOmega(alignedLightChains);
                }
                catch { throw new Exception("ClustalOmega failed on " + alignedLightChains.Name); }
            }
            ucaInferrer.Process(alignedHeavyChains, alignedLightChains, distance,
                RI.FlattenedLibraries, QuickTree);

            // Negated so that a shorter joint description yields a higher score.
            return -ucaInferrer.MDL;
        }
    }
}
