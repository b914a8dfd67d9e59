/*
 * Scores an observed CDR3 against an ancestor given as per-position probability vectors.
 * ExpectedMismatches gives the length minus the summed per-position dot products. pStastistic adds
 * up the ancestor probability at each observed base index, standardizes that sum by its expected
 * value and variance, and returns a five-value summary with a normal upper-tail p-value.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using MMLib3;
using MathNet.Numerics;

namespace ARPPLib
{
    public static class CDR3Tester
    {
        public static double ExpectedMismatches(double[][] ancestor, double[][] observed, double probMatch)
        {
            int L = ancestor.Length;
            if (observed.Length != L)
                return double.NaN;

            // Each row pair subtracts its dot product, so two identical one-hot rows leave 0 and
            // fully disagreeing one-hot rows leave L.
            double mismatch = L;
            for (int i = 0; i < L; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    mismatch -= ancestor[i][j] * observed[i][j];
                }
            }



            return mismatch;
        }
    

        public static double[] pStastistic(double[][] ancestor, int[] observed, double  pMismatch)
        {
            int L = ancestor.Length;
            // A length mismatch returns a one-element array, so callers must check the length
            // before indexing the five results.
            if (observed.Length != L)
                return new double[1] { double.NaN };

            double Hobs = 0.0;
            for (int i = 0; i < L; i++)
            {
                Hobs += ancestor[i][observed[i]];
            }



            double[] sigmaPrime = new double[L];
            double[] pTild1 = new double[L];
            double[] pTild2 = new double[L];
            for (int i = 0; i < L; i++)
            {
                for (int j = 0; j < NucleotidePMFs.Dim; j++)
                {
                    double p = ancestor[i][j] * ancestor[i][j];
                    pTild1[i] += p;
                    pTild2[i] += p * ancestor[i][j];
                }
                // For a one-hot row, pTild1 and pTild2 are both 1. With pMismatch 0.1, sigmaPrime
                // is 0.7, and that position adds 0.1 + 0.6 - 0.49 = 0.21 to g3, which is the
                // Bernoulli variance 0.7 * 0.3.
                sigmaPrime[i] = pMismatch + (1 - 4 * pMismatch) * pTild1[i];
            }

            // the expected value for H

            double g1 = pTild1.Sum();
            double g2 = sigmaPrime.Sum();


            // the standard deviation for H
            double krondelta = 0.0;
            for (int i = 0; i < L; i++)
            {
                krondelta += sigmaPrime[i] * sigmaPrime[i];
            }

            double g3 = pMismatch * g1 + (1 - 4 * pMismatch) * (pTild2.Sum()) - krondelta;
            double z = (Hobs - g2) / Math.Sqrt(g3);
            // This is the upper tail of the standard normal, so a large positive z gives a p-value
            // near 0.
            double pValue = 1 - MathNet.Numerics.Distributions.Normal.CDF(0, 1, z);

            return new double[5] 
            {
                1 - Hobs / g1,    // probability hamming statistic
                L - Hobs,         // mismatch statistic (not used)
                L - g2,           // expected mismatches
                z,                // the Z-score for the test. Under the null, Z~N(0,1)
                pValue            // the p-value for the Z-score. The number is close to 1 if Hobs underestimates
            };
        }

    }
}
