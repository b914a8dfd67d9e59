/*
 * Converts a list of scored rearrangements into probabilities for each distinct amino-acid
 * translation. Each rearrangement is rebuilt as a nucleotide sequence, translated, and given a
 * weight; the weights are then summed per distinct protein string and normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;
using ARPPLib;
using MMLib3;

namespace WinARPP
{
    public class AminoAcidScorer
    {
        private RecombinationMaker rMaker;

        public AminoAcidScorer(GeneSegmentLibraryCollection gslc, PMFOnRearrangementParameters pmf)
        {
            rMaker = new RecombinationMaker(gslc, pmf);
        }
        
        public Dictionary<string, double> GetAminoAcidScores(ScoreKeeper<RearrangementParameters> rpScores)
        {
            Dictionary<string, double> aminoAcids = new Dictionary<string, double>();
            for (int i = 0; i < rpScores.Count; ++i)
            {
                RearrangementParameters curr = rpScores[i].Item;
                char[] seqChar = rMaker.MakeCharSequence(curr);
                string seq = Translator.Translate(new string(seqChar));
                if (!aminoAcids.ContainsKey(seq))
                {
                    aminoAcids.Add(seq, 0);
                }
                // Scores are treated as logs, and TopScore is subtracted so the best entry gets
                // weight exactly 1 and exp cannot overflow. Example: scores -10 and -11 with top
                // -10 give weights 1 and about 0.368. If both translate alike, the result is 1.0
                // for that string; otherwise it is about 0.731 and 0.269. An empty keeper returns
                // an empty dictionary.
                aminoAcids[seq] += Math.Exp(rpScores[i].Score - rpScores.TopScore);
            }
            double sum = 0.0;
            foreach (KeyValuePair<string, double> kvp in aminoAcids)
            {
                sum += kvp.Value;
            }
            foreach (string s in aminoAcids.Keys.ToArray())
            {
                aminoAcids[s] /= sum;
            }
            return aminoAcids;
        }
    }
}
