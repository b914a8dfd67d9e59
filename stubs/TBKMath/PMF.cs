// Stands in for the maker's TBKMath library, which is not to be had: only the members the program calls.
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;

namespace TBKMath
{
    /// <summary>
    /// Draws items[i] with probability proportional to probabilities[i]; the draws come from
    /// MathNet.Numerics' categorical distribution on a Mersenne Twister. A table with no mass (a
    /// factorized segment that nothing can draw) is taken; only drawing from it throws.
    /// </summary>
    public class PMF<T>
    {
        private T[] items;
        private double[] probabilities;
        private Categorical distribution;

        public PMF(T[] items, double[] probabilities)
        {
            this.items = items;
            this.probabilities = probabilities;
        }

        public T Next()
        {
            if (distribution == null)
                distribution = new Categorical(probabilities, new MersenneTwister());
            return items[distribution.Sample()];
        }
    }
}
