using System;

namespace MMLib3
{
    /// <summary>
    /// What the comparers below share: a Jukes-Cantor model at one distance, the gap scores, the two
    /// polynucleotides, and the mutation cost log(1 - e^-d) that opening a gap pays, as in
    /// ByteComparerGeneric. Scores are natural logs and run over the four bases.
    /// </summary>
    public abstract class JCComparer<T, U> : NucleotideComparer<T, U>
    {
        protected JCEvolutionModel model;
        protected Polynucleotide<T> query;
        protected Polynucleotide<U> reference;
        protected GapScores gapScores;
        protected double mutationCost;

        protected JCComparer(double distance, GapScores gapScores)
        {
            model = new JCEvolutionModel(distance);
            this.gapScores = gapScores;
            Distance = distance;
        }

        /// <summary>
        /// Setting the distance updates the model and the mutation cost; comparisons made after
        /// that use the new distance.
        /// </summary>
        public double Distance
        {
            get { return model.Distance; }
            set
            {
                model.Distance = value;
                mutationCost = Math.Log(1 - Math.Exp(-value));
            }
        }

        /// <summary>
        /// Expected log probability of the query PMF q given the reference PMF r: the sum over i of
        /// q(i) * log(sum over j of r(j) * T(i,j)).
        /// </summary>
        protected double expectedLogScore(double[] q, double[] r)
        {
            double score = 0;
            for (int i = 0; i < 4; i++)
            {
                if (q[i] == 0) continue;
                double cc = 0;
                for (int j = 0; j < 4; j++) cc += r[j] * model.TransitionProbability(i, j);
                score += q[i] * Math.Log(cc);
            }
            return score;
        }

        /// <summary>
        /// Log likelihood of the data below a node, given as the likelihoods l of its states, when
        /// its ancestor has the PMF r: log(sum over x, y of r(y) * T(y,x) * l(x)).
        /// </summary>
        protected double likelihoodScore(double[] l, double[] r)
        {
            double sum = 0;
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 4; y++)
                    sum += r[y] * model.TransitionProbability(y, x) * l[x];
            return Math.Log(sum);
        }

        /// <summary>
        /// An insertion adds a query base, so its background score is added alongside the gap
        /// cost; a deletion consumes no query base.
        /// </summary>
        public override double OpenInsertionScore(int posInQuery, int posInReference)
        {
            return mutationCost + gapScores.OpenInsertionScore + DefaultQueryScore(posInQuery);
        }

        public override double ContinueInsertionScore(int posInQuery, int posInReference)
        {
            return gapScores.ContinueInsertionScore + DefaultQueryScore(posInQuery);
        }

        public override double OpenDeletionScore(int posInQuery, int posInReference)
        {
            return mutationCost + gapScores.OpenDeletionScore;
        }

        public override double ContinueDeletionScore(int posInQuery, int posInReference)
        {
            return gapScores.ContinueDeletionScore;
        }

        public override void SetQuery(Polynucleotide<T> query)
        {
            this.query = query;
        }

        public override Polynucleotide<T> GetQuery()
        {
            return query;
        }

        public override void SetReference(Polynucleotide<U> reference)
        {
            this.reference = reference;
        }

        public override Polynucleotide<U> GetReference()
        {
            return reference;
        }

        public override double DefaultQueryScore()
        {
            return NucleotideEncoding<T>.LogPi;
        }

        public override double DefaultQueryScore(int posInQuery)
        {
            return DefaultQueryScore();
        }

        /// <summary>
        /// Running sum of the default query scores: entry i covers positions 0..i.
        /// </summary>
        public override double[] DefaultQueryScoreArray()
        {
            double[] d = new double[query.Seq.Length];
            for (int i = 0; i < d.Length; i++) d[i] = DefaultQueryScore(i) + (i > 0 ? d[i - 1] : 0);
            return d;
        }
    }

    /// <summary>
    /// Compares byte-coded polynucleotides through a Jukes-Cantor model, computing each score from
    /// the model when asked, so a change of Distance takes effect at once.
    /// </summary>
    public class ByteComparerIndirectJC : JCComparer<byte, byte>
    {
        public ByteComparerIndirectJC(double distance, GapScores gapScores) : base(distance, gapScores) { }

        public override bool IsGap(byte n)
        {
            return n == 16;
        }

        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            return expectedLogScore(Converter.ToPMF(query.Seq[posInQuery]), Converter.ToPMF(reference.Seq[posInReference]));
        }
    }

    /// <summary>
    /// Compares a PMF query with a byte-coded reference through a Jukes-Cantor model at the
    /// distance that gives the probability of mutation.
    /// </summary>
    public class PMFByteJCCompare : JCComparer<double[], byte>
    {
        public PMFByteJCCompare(double probMutation, GapScores gapScores)
            : base(JCEvolutionModel.ProbabilityToDistance(probMutation), gapScores) { }

        public override bool IsGap(byte n)
        {
            return n == 16;
        }

        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            return expectedLogScore(query.Seq[posInQuery], Converter.ToPMF(reference.Seq[posInReference]));
        }
    }

    /// <summary>
    /// Compares a query of per-site likelihoods (from a tree, for example) with a byte-coded
    /// ancestor at the given branch length. A query base's background score is the log likelihood
    /// of its site under uniform base frequencies.
    /// </summary>
    public class LikelihoodByteComparer : JCComparer<double[], byte>
    {
        public LikelihoodByteComparer(double branchLength, GapScores gapScores) : base(branchLength, gapScores) { }

        /// <summary>
        /// Running sum over the sites of log(sum over the bases of l(x) / 4); for a PMF query each
        /// site adds LogPi.
        /// </summary>
        public static double[] ScoreArray(Polynucleotide<double[]> query)
        {
            double[] d = new double[query.Seq.Length];
            for (int i = 0; i < d.Length; i++) d[i] = siteScore(query.Seq[i]) + (i > 0 ? d[i - 1] : 0);
            return d;
        }

        internal static double siteScore(double[] l)
        {
            return NucleotideEncoding<double[]>.LogPi + Math.Log(l[0] + l[1] + l[2] + l[3]);
        }

        public override bool IsGap(byte n)
        {
            return n == 16;
        }

        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            return likelihoodScore(query.Seq[posInQuery], Converter.ToPMF(reference.Seq[posInReference]));
        }

        public override double DefaultQueryScore(int posInQuery)
        {
            return siteScore(query.Seq[posInQuery]);
        }
    }

    /// <summary>
    /// Compares a query of per-site likelihoods with a PMF ancestor, at the distance that gives
    /// the mutation frequency.
    /// </summary>
    public class LikelihoodPMFComparer : JCComparer<double[], double[]>
    {
        public LikelihoodPMFComparer(Polynucleotide<double[]> query, Polynucleotide<double[]> reference, double mutationFrequency, GapScores gapScores)
            : base(JCEvolutionModel.ProbabilityToDistance(mutationFrequency), gapScores)
        {
            this.query = query;
            this.reference = reference;
        }

        public override bool IsGap(double[] n)
        {
            return n[NucleotidePMFs.Dim - 1] == 1;
        }

        public override double ComparisonScore(int posInQuery, int posInReference)
        {
            return likelihoodScore(query.Seq[posInQuery], reference.Seq[posInReference]);
        }

        public override double DefaultQueryScore(int posInQuery)
        {
            return LikelihoodByteComparer.siteScore(query.Seq[posInQuery]);
        }
    }
}
