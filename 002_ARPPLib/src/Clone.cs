using System.Collections.Generic;
using System.Linq;
using MMLib3;
using MathNet.Numerics;

namespace ARPPLib
{
    /// <summary>
    /// A clone has a clone type and a group of associated members.
    /// </summary>
    public class Clone
    {
        public Clonotype Clonotype;

        public List<CloneSequenceInfo> Members;

        public double MeanMu;

        /// <summary>
        /// The founding read becomes the first member. Its mutation-smoothed CDR3 becomes the
        /// consensus.
        /// </summary>
        public Clone(CloneSequenceInfo read)
        {
            this.Clonotype = new Clonotype() { VGene = read.VGene, JGene = read.JGene };
            // The consensus is fixed at creation. Later AddMember calls never update it.
            this.Clonotype.CDR3 = new Polynucleotide<double[]>(read.CDR3.Name,Bayeserizer.Posterior(read.CDR3.Seq, read.Mu));
            Members = new List<CloneSequenceInfo>();
            Members.Add(read);
        }

        /// <summary>
        /// Adds R-Sequence info to the clone's memberlist
        /// </summary>
        public void AddMember(CloneSequenceInfo rInfo)
        {
            Members.Add(rInfo);
        }

        /// <summary>
        /// Removes R-Sequence info from the clone's memberlist
        /// </summary>
        public void RemoveMember(CloneSequenceInfo rInfo)
        {
            // Removal uses reference equality on the info object, and a missing item is ignored.
            Members.Remove(rInfo);
        }

        /// <summary>
        /// Takes an R-Sequence as an input and gives a log probability that it belongs to the clone.
        /// Returns negative infinity if the genes or CDR3 lengths differ.
        /// </summary>
        public double LogProb(CloneSequenceInfo rInfo)
        {
            // Determine if rInfo belongs in the clone
            if (rInfo.VGene != this.Clonotype.VGene || rInfo.JGene != this.Clonotype.JGene ||
                rInfo.CDR3.Seq.Length != this.Clonotype.CDR3.Seq.Length)
                return double.NegativeInfinity;


            // M = Clone.CDR3.Seq (transformed from bases to probabilities), P = the probability matrix for sequence rInfo.
            return Bayeserizer.LogProb(rInfo.CDR3.Seq, this.Clonotype.CDR3.Seq, rInfo.Mu);
        }


        public void GetMeanMu()
        {
            GetMeanMu(this);
        }

        /// <summary>
        /// With no members this divides by zero and MeanMu becomes NaN.
        /// </summary>
        public static void GetMeanMu(Clone c)
        {
            c.MeanMu = 0;
            foreach (CloneSequenceInfo rInfo in c.Members)
            {
                c.MeanMu += rInfo.Mu;
            }
            c.MeanMu /= c.Members.Count;
        }
    }

}
