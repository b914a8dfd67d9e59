/*
 * Jukes-Cantor substitution model: a base changes to each of the three others with the same
 * probability, which depends only on the distance. Constructing the model or setting Distance
 * caches the two matrix entries. The three-argument overload recomputes them for any distance
 * without touching the cache, and ProbabilityToDistance inverts the formula.
 */
using System;
using TBKMath;

namespace MMLib3
{
    public class JCEvolutionModel : NucleotideEvolutionModel
    {
        private double
            onDiagonal,
            offDiagonal,
            p; // This is a moderately sized quantity which I used to simplify
        //  calculations.

        public override double Distance
        {
            get
            {
                return this.distance;
            }
            set
            {
                this.distance = value;
                // p = 0.75(1 - e^(-4d/3)) is the chance of ending on a different base. d = 0 gives
                // p = 0 and a diagonal of 1, and large d drives every entry toward 0.25.
                this.p = 0.75 * (1 - Math.Exp(-1.3333333 * this.distance));
                this.onDiagonal = 1 - this.p;
                this.offDiagonal = this.p / 3.0;
            }

        }

        public JCEvolutionModel(double _distance)
            : base(_distance, null)
        {
            // This is just to overrule the kappa parameter,
            // which the JC model doesn't mind.
            this.distance = _distance;
            this.p = 0.75 * (1 - Math.Exp(-1.3333333 * _distance));
            this.onDiagonal = 1 - this.p;
            this.offDiagonal = this.p / 3.0;
        }

        public override double TransitionProbability(int originNucleotide, int destinationNucleotide)
        {
            if (originNucleotide != destinationNucleotide)
            {
                return (this.offDiagonal);
            }
            else
            {
                return (this.onDiagonal);
            }
        }

        public override double TransitionProbability(int originNucleotide, int destinationNucleotide, double _distance)
        {
            double p = 0.75 * (1 - Math.Exp(-1.3333333 * _distance));

            if (originNucleotide != destinationNucleotide)
            {
                return p / 3.0;
            }
            else
            {
                return (1 - p);
            }
        }

        public static double ProbabilityToDistance(double probability)
        {
            // Inverts p: 0.3 gives -0.75·ln(0.6) ≈ 0.383. Inputs must stay below the point where
            // 1.333333·probability reaches 1, since beyond it the logarithm returns infinity or
            // NaN.
            return -0.75 * Math.Log(1.0 - 1.333333 * probability);
        }
    }
}
