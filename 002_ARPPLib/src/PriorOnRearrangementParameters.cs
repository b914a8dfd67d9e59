/*
 * Holds log-scale priors keyed by gene name for the rearrangement model and reads gene usage
 * priors from tables. ReadPMFs fills only the V, J and D priors whose segment library the given
 * collection holds, so a kappa or lambda collection, which has no D library, leaves DGeneLogPrior
 * null.
 */
using System;
using System.Collections.Generic;
using TBKMath;
using MMLib3;

namespace ARPPLib
{
    public class PriorOnRearrangementParameters
    {
        public Dictionary<string, double> VGeneLogPrior;
        public Dictionary<string, double> DGeneLogPrior;
        public Dictionary<string, double> JGeneLogPrior;
        public Dictionary<string, Dictionary<int, double>> RVLogPrior;
        public Dictionary<string, Dictionary<int, Dictionary<int, double>>> RDLogPrior;
        public Dictionary<string, Dictionary<int, double>> RJLogPrior;
        /// <summary>
        /// filenames[0] holds the V prior, filenames[1] the J prior and filenames[2] the D prior.
        /// Which priors are read depends on which segments the collection loaded.
        /// </summary>
        public void ReadPMFs(string[] filenames, GeneSegmentLibraryCollection gslc)
        {
            if (gslc.GeneSegmentLibraries.ContainsKey(SegmentType.V))
            {
                VGeneLogPrior = readGeneSegmentPrior(filenames[0]);
            }
            if (gslc.GeneSegmentLibraries.ContainsKey(SegmentType.J))
            {
                JGeneLogPrior = readGeneSegmentPrior(filenames[1]);
            }
            if (gslc.GeneSegmentLibraries.ContainsKey(SegmentType.D))
            {
                DGeneLogPrior = readGeneSegmentPrior(filenames[2]);
            }
        }

        /// <summary>
        /// Every row is tried, header included, and a row is kept only when column 2 parses as a
        /// number, so a text header drops out. The key is column 0 and the value the natural log of
        /// column 2: 0.25 becomes about -1.386, and 0 becomes negative infinity. A repeated name
        /// throws from Dictionary.Add.
        /// </summary>
        private static Dictionary<string, double> readGeneSegmentPrior(string filename)
        {
            Dictionary<string, double> v = new Dictionary<string, double>();
            Table table = new Table(filename);
            for (int i = 0; i < table.NRows; i++)
            {
                double frequency = 0;
                if (double.TryParse(table.Data[i, 2], out frequency))
                {
                    v.Add(table.Data[i, 0], Math.Log(frequency));
                }
            }
            return v;
        }

        /// <summary>
        /// A row is kept only when column 0 parses as an integer and column 2 as a number; the
        /// frequency is stored as read, without taking its log, and a repeated integer key throws.
        /// </summary>
        private static Dictionary<int, double> readRecombinationPointPrior(string filename)
        {
            Dictionary<int, double> d = new Dictionary<int, double>();
            Table table = new Table(filename);
            for (int i = 0; i < table.NRows; i++)
            {
                double frequency = 0;
                if (double.TryParse(table.Data[i, 2], out frequency))
                {
                    int n = 0;
                    if (int.TryParse(table.Data[i, 0], out n))
                    {
                        d.Add(n, frequency);
                    }
                }
            }
            return d;
        }
    }

 
}
