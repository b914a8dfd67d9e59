/*
 * Draws N-region sequences from a fixed weighted set. The constructor copies the dictionary into
 * parallel arrays, so the index drawn from the categorical distribution maps straight to the
 * sequence whose weight it carries.
 */
using System.Collections.Generic;
using TBKMath;
using Troschuetz.Random.Distributions.Discrete;
using Troschuetz.Random.Generators;


namespace ARPPLib
{
    public class NRegionGenerator : IRandomSequenceGenerator
    {
        string[] sequences;
        double[] weights;
        CategoricalDistribution dist;
        /// <summary>
        /// Each instance owns its own Mersenne Twister generator.
        /// </summary>
        MT19937Generator gen = new MT19937Generator();

        public NRegionGenerator(Dictionary<string, double> items)
        {
            sequences = new string[items.Count];
            weights = new double[items.Count];
            int cc = 0;
            foreach (var item in items)
            {
                sequences[cc] = item.Key;
                weights[cc] = item.Value;
                cc++;
            }
            dist = new CategoricalDistribution(gen, weights);
        }
        
        public string Next()
        {
            return sequences[dist.Next()];
        }
    }
}
