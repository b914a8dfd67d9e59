// Stands in for the Troschuetz.Random package, which is not served: only the members the program calls.
using MathNet.Numerics.Random;

namespace Troschuetz.Random.Generators
{
    /// <summary>
    /// A Mersenne Twister (MT19937) generator; the numbers come from MathNet.Numerics' MersenneTwister.
    /// </summary>
    public class MT19937Generator
    {
        internal readonly MersenneTwister Source = new MersenneTwister();
    }
}
