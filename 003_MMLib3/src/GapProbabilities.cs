namespace MMLib3
{
    // This class holds all of the probabilities for inserting
    // or deleting bases in the distribution model.  Nobody will ever
    // create members of this class on their own, so everything is public.
    // This class just exists as a convenience, so that distances download
    // all of the probabilities at once.
    public class GapProbabilities
    {
        /// <summary>
        /// The probability of a base existing in `other` which doesn't
        /// exist in `this`.  Once such a base exists, `OpenDeletion` doesn't
        /// apply; the probability of another such base is `ContinueDeletion`.
        /// </summary>
        public double OpenDeletionProbability = 0.01;
        /// <summary>
        /// The probability of a second extra base existing in `other` 
        /// (i.e. one which doesn't exist in `this`), given that the previous
        /// base was also an extra one.
        /// </summary>
        public double ContinueDeletionProbability = 0.01;
        /// <summary>
        /// The probability of a base existing in `this` which doesn't
        /// exist in `other`.  Once such a base exists, `OpenInsertion` doesn't
        /// apply; the probability of another such base is `ContinueInsertion`.
        /// </summary>
        public double OpenInsertionProbability = 0.9;
        /// <summary>
        /// The probability of a second extra base existing in `this`
        /// (i.e. one which doesn't exist in `other`), given that the previous
        /// base was also an extra one.
        /// </summary>
        public double ContinueInsertionProbability = 0.9;
        /// <summary>
        /// The nullary constructor does nothing, and allows the user to do
        /// all the work of setting the probabilities.
        /// </summary>
        public GapProbabilities()
        {
        }
    }
}
