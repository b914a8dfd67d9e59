using System;
using System.Collections.Generic;

namespace MMLib3 {
    public abstract class NucleotideComparer<T,U> {
        /// <summary>
        /// Tests to see if the nucletide symbol has the property of being a gap.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public abstract bool IsGap(U n);
        /// <summary>
        /// Returns the score of comparing the two nucleotides
        /// </summary>
        /// <param name="posInQuery">Position on one polynucleotide.</param>
        /// <param name="posInReference">Position on the second polynucleotide.</param>
        /// <returns></returns>
        public abstract double ComparisonScore(int posInQuery, int posInReference);
        /// <summary>
        /// Returns the score for opening an insertion.
        /// </summary>
        /// <param name="posInQuery"></param>
        /// <param name="posInReference"></param>
        /// <returns></returns>
        public abstract double OpenInsertionScore(int posInQuery, int posInReference);
        /// <summary>
        ///  Returns the score for continuing an insertion.
        /// </summary>
        /// <param name="posInQuery"></param>
        /// <param name="posInReference"></param>
        /// <returns></returns>
        public abstract double ContinueInsertionScore(int posInQuery, int posInReference);
        /// <summary>
        /// Returns the score for opening a deletion.
        /// </summary>
        /// <param name="posInQuery"></param>
        /// <param name="posInReference"></param>
        /// <returns></returns>
        public abstract double OpenDeletionScore(int posInQuery, int posInReference);
        /// <summary>
        /// Returns the score for continuing a deletion.
        /// </summary>
        /// <param name="posInQuery"></param>
        /// <param name="posInReference"></param>
        /// <returns></returns>
        public abstract double ContinueDeletionScore(int posInQuery, int posInReference);
        /// <summary>
        /// Sets the query polynucleotide.
        /// </summary>
        /// <param name="query"></param>
        public abstract void SetQuery(Polynucleotide<T> query);
        /// <summary>
        /// Retrives the query polynucleotide.
        /// </summary>
        /// <returns></returns>
        public abstract Polynucleotide<T> GetQuery();
        /// <summary>
        /// Sets the reference polynucleotide.
        /// </summary>
        /// <param name="reference"></param>
        public abstract void SetReference(Polynucleotide<U> reference);
        /// <summary>
        /// Returns the reference polynucleotide.
        /// </summary>
        /// <returns></returns>
        public abstract Polynucleotide<U> GetReference();
        /// <summary>
        /// Default query score for the nucleotide at position posInQuery.
        /// </summary>
        /// <param name="posInQuery"></param>
        /// <returns></returns>
        public abstract double DefaultQueryScore(int posInQuery);
        /// <summary>
        /// Default query score for a nucleotide, presumably independent of position.
        /// </summary>
        /// <returns></returns>
        public abstract double DefaultQueryScore();
        /// <summary>
        /// Returns a score array of default scores for the query of the same length as the query.
        /// </summary>
        /// <returns></returns>
        public abstract double[] DefaultQueryScoreArray();
    }

    /// <summary>
    /// Class to take care of comparing nucleotides in a simple way in which the comparison is independent of position
    /// This version takes polynucleotides and a NucleotideEvolutionModel.
    /// </summary>
    public class ByteComparerGeneric : NucleotideComparer<byte,byte> {
        /// <summary>
        /// Scores pairs of nucleotides from an evolution model. Codes run from 0 to 16, and 16 is
        /// the gap.
        /// </summary>
        NucleotideEvolutionModel model;
        Polynucleotide<byte> query;
        Polynucleotide<byte> reference;
        GapScores gapScores;
        double distance;
        double mutationCost;
        double[,] comparisonScore;
        /// <summary>
        /// This is the mutation distance between the two polynucleotides.
        /// It is used to compute the comparison scores by way of a nucleotide
        /// base evolution model.
        /// </summary>
        public double Distance {
            get { return distance; }
            // Setting the distance also updates the model, the mutation cost, log(1 - e^-d), and
            // the comparison table. The cost is negative for d > 0; for example, d = 1 gives
            // log(0.632), about -0.459.
            set {
                distance = value;
                model.Distance = distance;
                mutationCost = Math.Log(1 - Math.Exp(-distance));
                this.computeComparisonScoreArray();
            }
        }

        public GapScores GapScores {
            set { gapScores = value; }
        }
        /// <summary>
        /// Comparer constructor with no polynucleotides provided. The polynucleotides
        /// must be provided later through SetQuery and SetReference.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="gapScores"></param>
        public ByteComparerGeneric(NucleotideEvolutionModel model, GapScores gapScores) {
            this.model = model;
            this.gapScores = gapScores;
            distance = model.Distance;
            mutationCost = Math.Log(1 - Math.Exp(-distance));
            this.computeComparisonScoreArray();
        }
        /// <summary>
        /// Comparer constructor taking the query and reference polynucleotides.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="query"></param>
        /// <param name="reference"></param>
        /// <param name="gapScores"></param>
        public ByteComparerGeneric(NucleotideEvolutionModel model, Polynucleotide<byte> query, Polynucleotide<byte> reference, GapScores gapScores) {
            this.model = model;
            this.query = query;
            this.reference = reference;
            this.gapScores = gapScores;
            distance = model.Distance;
            mutationCost = Math.Log(1 - Math.Exp(-distance));
            this.computeComparisonScoreArray();
        }
        /// <summary>
        /// Comparer constructor that takes a polynucleotide pair as the one two sequences to work on.
        /// </summary>
        /// <param name="model"></param>
        /// <param name="pair"></param>
        /// <param name="gapScores"></param>
        public ByteComparerGeneric(NucleotideEvolutionModel model, PolynucleotidePair<byte,byte> pair, GapScores gapScores) {
            this.model = model;
            this.query = pair.PolyNuc0;
            this.reference = pair.PolyNuc1;
            this.gapScores = gapScores;
            distance=model.Distance;
            mutationCost = Math.Log(1 - Math.Exp(-distance));
            this.computeComparisonScoreArray();
        }
        /// <summary>
        /// Since the model assumes a stationary distribution for generating
        /// nucleotides, we can compute the comparison scores for all possible
        /// pairwise nucleotide combinations in advance with the method.
        /// The elements of this array are expected log likelihoods.
        /// </summary>
        private void computeComparisonScoreArray() {
            // Entry [c0,c1] is the sum over i of P(c0 = i) * log(sum over j of P(c1 = j) *
            // T(i,j)). This is the expected log probability of the query symbol given the
            // reference symbol, over 17 codes and 4 bases.
            comparisonScore= new double[NucleotideBytes.NSymbols, NucleotideBytes.NSymbols];
            for(byte c0=0; c0<NucleotideBytes.NSymbols; c0++) {
                double[] probs0= Converter.ToPMF(c0);
                for(byte c1=0;c1<NucleotideBytes.NSymbols;c1++) {
                    double[] probs1= Converter.ToPMF(c1);
                    for(int i=0; i<4; i++) {
                        double cc= 0;
                        for(int j=0; j<4; j++) {
                            cc+=probs1[j]*model.TransitionProbability(i,j);
                        }
                        comparisonScore[c0,c1]+=probs0[i]*Math.Log(cc);
                    }
                }
            }
        }

        public override bool IsGap(byte n) {
            return (n == 16);
        }

        public override double ComparisonScore(int posInQuery, int posInReference) {
            // The sequence bytes are used directly as table indices, so they must lie in 0 to 16.
            return comparisonScore[query.Seq[posInQuery],reference.Seq[posInReference]];
        }

        public override double OpenInsertionScore(int posInQuery, int posInReference) {
            // An insertion adds a query base, so the background log frequency LogPi is added
            // alongside the gap cost. A deletion consumes no query base and omits it.
            return mutationCost+gapScores.OpenInsertionScore+NucleotideEncoding<byte>.LogPi;
        }

        public override double ContinueInsertionScore(int posInQuery, int posInReference) {
            return gapScores.ContinueInsertionScore+NucleotideEncoding<byte>.LogPi;
        }

        public override double OpenDeletionScore(int posInQuery, int posInReference) {
            return mutationCost+gapScores.OpenDeletionScore;
        }

        public override double ContinueDeletionScore(int posInQuery, int posInReference) {
            return gapScores.ContinueDeletionScore;
        }

        public override void SetQuery(Polynucleotide<byte> query) {
            this.query = query;
        }

        public override Polynucleotide<byte> GetQuery() {
            return query;
        }

        public override void SetReference(Polynucleotide<byte> reference) {
            this.reference = reference;
        }

        public override Polynucleotide<byte> GetReference() {
            return reference;
        }

        public override double DefaultQueryScore(int posInQuery) {
            return(NucleotideEncoding<byte>.LogPi);
        }

        public override double DefaultQueryScore() {
            return(NucleotideEncoding<byte>.LogPi);
        }

        /// <summary>
        /// Returns a running sum of LogPi: entry i equals (i+1) * LogPi. An empty query throws on
        /// d[0].
        /// </summary>
        public override double[] DefaultQueryScoreArray() {
            double[] d= new double[query.Seq.Length];
            d[0]= NucleotideEncoding<byte>.LogPi;
            for(int i=1; i<query.Seq.Length; i++) d[i]=NucleotideEncoding<byte>.LogPi+d[i-1];
            return d;
        }
    }
}
