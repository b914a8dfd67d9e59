// Stands in for the maker's TBKMath library, which is not to be had: only the members the program calls.
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;

namespace TBKMath
{
    /// <summary>
    /// Draws items[i] with probability proportional to probabilities[i]; the draws come from
    /// MathNet.Numerics' categorical distribution on a Mersenne Twister.
    /// </summary>
    public class PMF<T>
    {
        private T[] items;
        private Categorical distribution;

        public PMF(T[] items, double[] probabilities)
        {
            this.items = items;
            distribution = new Categorical(probabilities, new MersenneTwister());
        }

        public T Next()
        {
            return items[distribution.Sample()];
        }
    }
}
