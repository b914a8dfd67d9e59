using System.Collections.Generic;
using System.Xml.Serialization;
using MMLib3;

namespace ARPPLib
{
	// Container for parsed Immunosequence VDJ Recombination Results summing the marginal
	// distribution of every possible V, D, and J allele present in library.
	public class ParsedARMarginals
    {
        /// <summary>
        /// Keys are allele names and values are summed marginal weights across the library.
        /// </summary>
        public Dictionary<string, double> VMarginals;
        public Dictionary<string, double> DMarginals;
	    public Dictionary<string, double> JMarginals;
    }
}
