using System;
using System.Linq;
using MMLib3;

namespace ARPPLib
{
    /// <summary>
    /// Each sequence here is an array of positions, and each position is a probability vector over
    /// NucleotidePMFs.Dim bases. Only the first Dim entries of a position are read.
    /// </summary>
    public static class Bayeserizer
    {
        /// <summary>
        /// Returns the nucleotide distribution p after mutation at rate mu.
        /// </summary>
        public static double[] Posterior(double[] p, double mu)
        {
            
            // The diagonal keeps 1 - mu and every off-diagonal entry gets mu / (Dim - 1), so each
            // column sums to 1. With Dim = 5 and mu = 0.2, the weights are 0.8 and 0.05 each.
            double pMatch = 1 - mu;
            double pMismatch = mu / (NucleotidePMFs.Dim - 1);
            double[] post = new double[p.Length];
            for (int i = 0; i < NucleotidePMFs.Dim; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    post[i] += (i == j ? pMatch : pMismatch)* p[j];
                }
                
            }

            return post;

        }


        /// <summary>
        /// Returns posteriored prob 
        /// </summary>
        public static double[] Posterior(double[] p, double[] prior, double mu)
        {
            double pMatch = 1 - mu;
            double pMismatch = mu / (NucleotidePMFs.Dim - 1);
            double[] post = new double[p.Length];
            for (int i = 0; i < NucleotidePMFs.Dim; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    // Each term is weighted by prior[i], so the result is unnormalised until the
                    // division below.
                    post[i] += (i == j ? pMatch : pMismatch) * p[j] * prior[i];
                }

            }

            // If p and prior share no mass, sum is 0 and every entry becomes NaN.
            double sum = post.Sum();
            for (int i = 0; i < NucleotidePMFs.Dim; i++)
            {
                post[i] /= sum;
            }

            return post;

        }

        public static double LogProb(double[] p, double[] prior, double mu)
        {
            double pMatch = 1 - mu;
            double pMismatch = mu / (NucleotidePMFs.Dim - 1);
            double[] post = new double[p.Length];
            for (int i = 0; i < NucleotidePMFs.Dim; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    post[i] += (i == j ? pMatch : pMismatch) * p[j] * prior[i];
                }

            }
            // This is the log of the total mass before normalising. It is -infinity when p and
            // prior have no overlap.
            return Math.Log(post.Sum());
        }

        // overloads for sequences
        public static double[][] Posterior(double[][] p, double mu)
        {
            // For a jagged array GetLength(0) equals Length. p and prior must have the same number
            // of positions.
            int n = p.GetLength(0);
            double[][] posterior = new double[n][];
            for(int i = 0; i < n; i++)
                posterior[i] = Posterior(p[i], mu);

            return posterior;
                 
        }

        public static double[][] Posterior(double[][] p, double[][] prior, double mu)
        {
            int n = p.GetLength(0);
            double[][] posterior = new double[n][];
            for (int i = 0; i < n; i++)
                posterior[i] = Posterior(p[i], prior[i], mu);

            return posterior;

        }

        /// <summary>
        /// The total log probability of a sequence p, given the prior and mu
        /// </summary>
        public static double LogProb(double[][] p, double[][] prior, double mu)
        {
            int n = p.GetLength(0);
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += LogProb(p[i], prior[i], mu);

            return sum;

        }

        /// <summary>
        /// Generalized Hamming distance between two strings.  What the Hamming distance would be if the polynucleotides were known.
        /// </summary>
        public static double GenHamming(Polynucleotide<double[]> p1, Polynucleotide<double[]> p2)
        {
            // This is length minus the summed per-position overlap. Identical one-hot sequences
            // give 0, and each fully different position adds 1. p2 must be at least as long as p1.
            double dist = p1.Seq.Length;
            for(int i = 0; i < p1.Seq.Length; i++)
                for(int j = 0; j < NucleotidePMFs.Dim; j++)
                    dist -= p1.Seq[i][j]*p2.Seq[i][j];

            return dist;
        }

        /// <summary>
        /// For a given strand of DNA, take the expecation of a multi-nucleotide's prob value times the prior of the drawn value.
        /// If p(S) denotes prior and pObs the observed probability distribution, then this comes out to
        ///            E[h^pObs] = sum(1-mu * p(A) * p(A) + mu/3 p(A)p(C) + ...)
        ///                      = sum((1-mu)*p(A)p(A) + (mu/3)*[p(T)p(A) + p(G)p(A) + p(C)p(A)])
        ///                      = p(A)[(1-mu)*p(A) + (mu/3)(p(T)+p(G)+p(C))]
        /// </summary>
        /// <param name="prior"></param>
        /// <param name="mu"></param>
        public static double ExpH(double[] prior, double mu)
        {
            double val = 0;

            for (int j = 0; j < prior.Length; j++)
            {
                for (int i = 0; i < prior.Length; i++)
                {

                    // Off-diagonal weight here is mu / (Dim - 1), not the mu / Dim used in
                    // Posterior. With Dim = 4 and mu = 0.3, each mismatch gets 0.1.
                    val += (i == j ? (1 - mu) : (mu / (NucleotidePMFs.Dim - 1))) * prior[i]* prior[j];

                }
            }

            return val;
        }

        /// <summary>
        /// Returns {sum of E[h], sum of Var[h]} across positions. Positions are treated as
        /// independent, so variances add.
        /// </summary>
        public static double[] LogHMoments(double[][] prior, double mu)
        {
            double[] moments = new double[2];
            double tempExp;
            foreach (double[] nt in prior)
            {
                tempExp = ExpH(nt, mu);
                moments[0] += tempExp;
                moments[1] += ExpHSquared(nt, mu) - (tempExp * tempExp);
            }

            return moments;
            
        }

        /// <summary>
        /// Returns E[h^2]
        /// </summary>
        public static double ExpHSquared(double[] prior, double mu)
        {
            double val = 0;

            for (int j = 0; j < prior.Length; j++)
            {
                for (int i = 0; i < prior.Length; i++)
                {

                    val += (i == j ? (1 - mu) : (mu / (NucleotidePMFs.Dim - 1))) * prior[i] * Math.Pow(prior[j],2);

                }
            }

            return val;

        }

        /// <summary>
        /// The reduced statistic
        /// </summary>
        public static double H(double[][] p1, double[][] p2)
        {
            // The length comes from p1, so p2 needs at least as many positions.
            int L = p1.GetLength(0);
            double h = 0;
            for (int i = 0; i < L; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    h = h + p1[i][j] * p2[i][j];

                }
            }
            return h;
        }

        public static double Z(double[][] prior, double[][] p, double mu)
        {
            double val = 0;
            double[] moments = LogHMoments(prior, mu);
            // If the summed variance is 0 (for example mu = 0 with one-hot priors), this divides
            // by zero and gives infinity or NaN.
            val = (H(prior, p) - moments[0]) / Math.Sqrt(moments[1]);

            return val;
        }


     
    }
}
