/*
 * Kimura two-parameter substitution model, where Kappa weights transitions (changes within index
 * pair 0-1 or pair 2-3) against transversions (changes across the pairs). The constructor and the
 * Distance setter cache three matrix entries from the stored distance and Kappa. Overloads that
 * take a distance recompute the entries locally and leave the cache alone. DestinationPMF carries
 * a probability vector across one branch, and TransitionProbability gives single entries by
 * integer index or by byte value.
 */
using System;
using TBKMath;

namespace MMLib3
{
    public class KimuraEvolutionModel : NucleotideEvolutionModel
    {
        /// <summary>
        /// Cached entries for the current distance: no change, change to the other base of the same
        /// pair, and change to each of the two bases of the other pair.
        /// </summary>
        private double
            onDiagonal,
            offDiagonalTransition,
            offDiagonalTransversion,
            tau;
        /// <summary>
        /// The cache refreshes only when Distance is set, so set Distance again after changing
        /// Kappa.
        /// </summary>
        public double Kappa;

        public override double Distance
        {
            get
            {
                return this.distance;
            }
            set
            {
                this.distance = value;

                // With Kappa = 2 and distance 0.5: tau = 2/4 = 0.5, transversion = 0.25(1 -
                // e^-0.5) ≈ 0.098, and transition = 0.25(1 + e^-0.5 - 2e^-0.75) ≈ 0.165. The
                // diagonal is then ≈ 1 - 0.165 - 0.197 = 0.638, so each row sums to one.
                this.tau = 4.0 * this.distance / (2 + this.Kappa);
                this.offDiagonalTransversion = 0.25 * (1 - Math.Exp(-tau));
                this.offDiagonalTransition = 0.25 * (1 + Math.Exp(-tau) - 2 * Math.Exp(-(1 + this.Kappa) / 2.0 * tau));
                this.onDiagonal = 1 - this.offDiagonalTransition - 2 * this.offDiagonalTransversion;

            }
        }

        public KimuraEvolutionModel(double _distance, double[] kappa)
            : base(_distance, kappa)
        {
            // kappa must be non-null with at least one entry; only kappa[0] is used.
            this.Kappa = kappa[0];

            this.distance = _distance;

            this.tau = 4.0 * this.distance / (2 + this.Kappa);
            this.offDiagonalTransversion = 0.25 * (1 - Math.Exp(-tau));
            this.offDiagonalTransition = 0.25 * (1 + Math.Exp(-tau) - 2 * Math.Exp(-(1 + this.Kappa) / 2.0 * tau));
            this.onDiagonal = 1 - this.offDiagonalTransition - 2 * this.offDiagonalTransversion;
        }

        /// <summary>
        /// Multiplies originPMF by the cached 4x4 matrix. Only the first four entries are read and
        /// filled, so a five-entry input leaves a zero in the fifth slot of the result.
        /// </summary>
        public double[] DestinationPMF(double[] originPMF)
        {
            double[] destinationPMF = new double[originPMF.Length];

            for (int destinationNucleotide = 0; destinationNucleotide < 4; destinationNucleotide++)
            {

                for (int originNucleotide = 0; originNucleotide < 4; originNucleotide++)
                {
                    // Integer division pairs index 0 with 1 and index 2 with 3; two different
                    // indices in the same pair count as a transition.
                    if (destinationNucleotide == originNucleotide)
                    {
                        destinationPMF[destinationNucleotide] += this.onDiagonal * originPMF[originNucleotide];
                    }
                    else if (destinationNucleotide / 2 == originNucleotide / 2)
                    {
                        destinationPMF[destinationNucleotide] += this.offDiagonalTransition * originPMF[originNucleotide];
                    }
                    else
                    {
                        destinationPMF[destinationNucleotide] += this.offDiagonalTransversion * originPMF[originNucleotide];
                    }
                }
            }
            return destinationPMF;
        }
        public double[] DestinationPMF(double[] originPMF, double _distance)
        {
            // Same arithmetic as the Distance setter, kept in locals so the cached entries stay
            // unchanged; the result always has four entries.
            double _tau = 4.0 * _distance / (2 + this.Kappa);
            double _offDiagonalTransversion = 0.25 * (1 - Math.Exp(-_tau));
            double _offDiagonalTransition = 0.25 * (1 + Math.Exp(-_tau) - 2 * Math.Exp(-((1 + this.Kappa) / 2.0) * _tau));
            double _onDiagonal = 1 - _offDiagonalTransition - 2 * _offDiagonalTransversion;

            double[] destinationPMF = new double[4];

            for (int destinationNucleotide = 0; destinationNucleotide < 4; destinationNucleotide++)
            {

                for (int originNucleotide = 0; originNucleotide < 4; originNucleotide++)
                {
                    if (destinationNucleotide == originNucleotide)
                    {
                        destinationPMF[destinationNucleotide] += _onDiagonal * originPMF[originNucleotide];
                    }
                    else if (destinationNucleotide / 2 == originNucleotide / 2)
                    {
                        destinationPMF[destinationNucleotide] += _offDiagonalTransition * originPMF[originNucleotide];
                    }
                    else
                    {
                        destinationPMF[destinationNucleotide] += _offDiagonalTransversion * originPMF[originNucleotide];
                    }
                }
            }
            return destinationPMF;
        }

        /// <summary>
        /// Reads the cached entries, so it reflects whichever distance was last set.
        /// </summary>
        public override double TransitionProbability(int originNucleotide, int destinationNucleotide)
        {
            if (originNucleotide == destinationNucleotide)
            {
                return this.onDiagonal;
            }
            else if (originNucleotide / 2 == destinationNucleotide / 2)
            {
                return offDiagonalTransition;
            }
            else
            {
                return offDiagonalTransversion;
            }

        }
        /// <summary>
        /// This is the overload reached through NucleotideEvolutionModel when a caller supplies a
        /// branch length; nothing is cached.
        /// </summary>
        public override double TransitionProbability(int originNucleotide, int destinationNucleotide, double _distance)
        {
            double tau = 4.0 * _distance / (2 + this.Kappa);
            double offDiagonalTransversion = 0.25 * (1 - Math.Exp(-tau));
            double offDiagonalTransition = 0.25 * (1 + Math.Exp(-tau) - 2 * Math.Exp(-(1 + this.Kappa) / 2.0 * tau));
            double onDiagonal = 1 - offDiagonalTransition - 2 * offDiagonalTransversion;

            if (originNucleotide == destinationNucleotide)
            {
                return onDiagonal;
            }
            else if (originNucleotide / 2 == destinationNucleotide / 2)
            {
                return offDiagonalTransition;
            }
            else
            {
                return offDiagonalTransversion;
            }

        }

        /// <summary>
        /// These byte overloads apply the same pair rule to the raw byte values, halving them with
        /// integer division. They are not part of the base-class interface.
        /// </summary>
        public double TransitionProbability(byte originNucleotide, byte destinationNucleotide)
        {
            if (originNucleotide == destinationNucleotide)
            {
                return this.onDiagonal;
            }
            else if (originNucleotide / 2 == destinationNucleotide / 2)
            {
                return offDiagonalTransition;
            }
            else
            {
                return offDiagonalTransversion;
            }

        }
        public double TransitionProbability(byte originNucleotide, byte destinationNucleotide, double _distance)
        {
            double tau = 4.0 * _distance / (2 + this.Kappa);
            double offDiagonalTransversion = 0.25 * (1 - Math.Exp(-tau));
            double offDiagonalTransition = 0.25 * (1 + Math.Exp(-tau) - 2 * Math.Exp(-((1 + this.Kappa) / 2.0) * tau));
            double onDiagonal = 1 - offDiagonalTransition - 2 * offDiagonalTransversion;

            if (originNucleotide == destinationNucleotide)
            {
                return onDiagonal;
            }
            else if ((originNucleotide / 2) == (destinationNucleotide / 2))
            {
                return offDiagonalTransition;
            }
            else
            {
                return offDiagonalTransversion;
            }

        }
    }
}
