using System;

namespace MMLib3
{
    /// <summary>
    /// Defines the basic transition probabilities between nucleotides at a specified evolutionary distance.
    /// </summary>
    public abstract class NucleotideEvolutionModel
    {
        protected double distance;
        protected double[] parameters;

        /// <summary>
        /// Returns the probability of one nucleotide changing state to another.
        /// </summary>
        public abstract double TransitionProbability(int originNucleotide, int destinationNucleotide);

        /// <summary>
        /// Returns the probability of one nucleotide changing state to another in a specified evolutionary distance.
        /// </summary>
        public abstract double TransitionProbability(int originNucleotide, int destinationNucleotide, double branchLength);

        /// <summary>
        /// Gets the total distance specified for the model.
        /// </summary>
        public abstract double Distance
        {
            get;
            set;
        }

        /// <summary>
        /// Used to initialize properties shared among nucleotide evolution models.
        /// </summary>
        /// <param name="distance">Total branch length over which to calculate changes from the transitions.</param>
        /// <param name="parameters">An array of values to apply to the model scoring.</param>
        public NucleotideEvolutionModel(double distance, double[] parameters = null)
        {
            this.distance = distance;
            // A null parameters becomes an empty array, so Parameters is never null after
            // construction. The given array is stored, not copied, so the caller's later writes
            // reach the model.
            if (parameters != null) this.parameters = parameters;
            else this.parameters = new double[0];
        }
        /// <summary>
        /// An array of values specifying the scoring parameters for the evolution model.
        /// </summary>
        public double[] Parameters
        {
            get
            {
                // Returns the stored array itself; writing its elements changes the model.
                return parameters;
            }
            set
            {
            }
        }
    }

    /// <summary>
    /// Handles logarithmic gap transition scoring.
    /// </summary>
    public class GapScores
    {
        /// <summary>
        /// Scores are natural logs, so adding them multiplies the probabilities. The insertion
        /// defaults match the deletion ones.
        /// </summary>
        public double OpenDeletionScore = -4.605; // -4.605 = Math.Log(0.010)
        public double ContinueDeletionScore = -0.105; // -0.105 = Math.Log(0.900)
        public double OpenInsertionScore = -4.605;
        public double ContinueInsertionScore = -0.105;

        public GapScores() { }
        public GapScores(GapProbabilities gapProbabilities)
        {
            // Math.Log gives -Infinity for a probability of 0 and NaN for a negative one; e.g. 0.5
            // gives about -0.693.
            OpenDeletionScore = Math.Log(gapProbabilities.OpenDeletionProbability);
            OpenInsertionScore = Math.Log(gapProbabilities.OpenInsertionProbability);
            ContinueDeletionScore = Math.Log(gapProbabilities.ContinueDeletionProbability);
            ContinueInsertionScore = Math.Log(gapProbabilities.ContinueInsertionProbability);
        }
    }
}
