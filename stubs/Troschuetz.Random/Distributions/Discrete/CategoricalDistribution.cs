// Stands in for the Troschuetz.Random package, which is not served: only the members the program calls.
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using Troschuetz.Random.Generators;

namespace Troschuetz.Random.Distributions.Discrete
{
    /// <summary>
    /// Draws the index i with probability proportional to weights[i], through MathNet.Numerics'
    /// categorical distribution on the given generator.
    /// </summary>
    public class CategoricalDistribution
    {
        private readonly Categorical categorical;

        public CategoricalDistribution(MT19937Generator generator, IEnumerable<double> weights)
        {
            categorical = new Categorical(weights.ToArray(), generator.Source);
        }

        public int Next()
        {
            return categorical.Sample();
        }
    }
}
