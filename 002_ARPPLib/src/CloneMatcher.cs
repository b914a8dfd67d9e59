/*
 * Pairs clonotypes from two tables: each row of the first is matched to its best-scoring
 * compatible clonotype in the second. ReadFiles fills clones1 and clones2 from two files, and
 * SeekMatches then places every clone of clones1 against clones2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TBKMath;
using MMLib3;

namespace ARPPLib
{
    public class CloneMatcher
    {
        // Data members
        public Dictionary<int, CloneSequenceInfo> clones1;
        public Dictionary<int, CloneSequenceInfo> clones2;

        public CloneMatcher()
        {
            clones1 = new Dictionary<int, CloneSequenceInfo>();
            clones2 = new Dictionary<int, CloneSequenceInfo>();
        }
        public void ReadFiles(string[] filenames)
        {
            ReadClonotypeFile(filenames[0], 1);
            ReadClonotypeFile(filenames[1], 2);
        }
        public void ReadClonotypeFile(string filename, int whichList)
        {
            Table table = new Table(filename);
            for (int row = 1; row < table.NRows; row++)
            {
                CloneSequenceInfo c = new CloneSequenceInfo();
                int ID = int.Parse(table.Data[row, 0]);
                // Allele suffixes after '*' are dropped, so "V1*02" is stored as "V1".
                c.VGene = table.Data[row, 1].Split('*')[0];
                c.JGene = table.Data[row, 2].Split('*')[0];

                string agsSeq = table.Data[row, 3];

                c.CDR3 = new Polynucleotide<double[]>(table.Data[row, 0], Converter.ToPMFs(agsSeq.ToArray()));
                // Mu comes from column 7 when the table has more than seven columns; otherwise
                // every clone gets 0.1.
                if (table.NColumns > 7)
                {
                    c.Mu = double.Parse(table.Data[row, 7]);
                }
                else
                {
                    c.Mu = 0.1;
                }

                // A whichList other than 1 or 2 reads the file but keeps nothing; a repeated ID
                // within one file throws from Dictionary.Add.
                switch (whichList)
                {
                    case 1:
                        clones1.Add(ID, c);
                        break;
                    case 2:
                        clones2.Add(ID, c);
                        break;
                }
            }
        }

        // Placement methods
        public IntDoublePair PlaceSequenceClonotype(CloneSequenceInfo cloneSequenceInfo, Dictionary<int, CloneSequenceInfo> cList)
        {
            double maxZ = double.NegativeInfinity;
            int maxK = -1;
            foreach (KeyValuePair<int, CloneSequenceInfo> clan in cList)
            {
                if (Clonotype.AreCompatible(clan.Value, cloneSequenceInfo))
                {
                    // Twice the query's own Mu is used, and the candidate's Mu plays no part. When
                    // no candidate is compatible, the result is (-1, -Infinity).
                    double z = Bayeserizer.Z(clan.Value.CDR3.Seq, cloneSequenceInfo.CDR3.Seq, 2 * cloneSequenceInfo.Mu);
                    if (z > maxZ)
                    {
                        maxZ = z;
                        maxK = clan.Key;
                    }
                }
            }
            return new IntDoublePair() { Integer = maxK, Real = maxZ };
        }

        /// <summary>
        /// Results are keyed by clones1 ID; each value holds the best clones2 ID and its score, or
        /// -1 when no candidate is compatible.
        /// </summary>
        public Dictionary<int, IntDoublePair> SeekMatches()
        {
            Dictionary<int, IntDoublePair> closeClones = new Dictionary<int, IntDoublePair>();
            foreach (KeyValuePair<int, CloneSequenceInfo> clone1 in clones1)
            {
                closeClones.Add(clone1.Key, PlaceSequenceClonotype(clone1.Value, clones2));
            }
            return closeClones;
        }

    }
}
