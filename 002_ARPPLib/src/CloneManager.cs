/*
 * Holds clonotypes, their member assignments and the member sequences, and places query CDR3s onto
 * the best-scoring compatible clonotype. ReadFiles loads three files in a fixed order: the
 * clonotype table filtered by minSize, then the assignment table, then a FASTA of sequences. The
 * assignment reader keeps only IDs already present in clonotypes, so the clonotype table must be
 * loaded before it. Placement scans every clonotype, scores the compatible ones with Bayeserizer.Z
 * and keeps the highest score.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TBKMath;
using MMLib3;

namespace ARPPLib
{
    public class CloneManager
    {
        // Data members
        public Dictionary<int, Clonotype> clonotypes;
        public PolynucleotideCollection<char> polynucleotides;
        public Dictionary<int, List<string>> membership;
        /// <summary>
        /// Smallest size, read from column 6 of the clonotype table, that a clonotype needs in
        /// order to be kept.
        /// </summary>
        private int minSize;
        
        public CloneManager(int minSize)
        {
            clonotypes = new Dictionary<int, Clonotype>();
            polynucleotides = new PolynucleotideCollection<char>();
            membership = new Dictionary<int, List<string>>();
            this.minSize = minSize;
        }
        public void ReadFiles(string[] filenames)
        {
            // Clonotypes must load first, because readAssignments drops any row whose ID is not
            // yet in clonotypes.
            ReadClonotypeFile(filenames[0]);
            readAssignments(filenames[1]);
            polynucleotides = Reader.ReadFasta(filenames[2], false);
        }
        /// <summary>
        /// Reads a clonotype table with a header row. Column 0 is the integer ID, columns 1 and 2
        /// the V and J genes, and column 3 the CDR3 sequence, which is turned into per-position
        /// PMFs named by the ID text. Non-numeric IDs or sizes throw, as does a repeated ID through
        /// Dictionary.Add.
        /// </summary>
        public static Dictionary<int,Clonotype> ReadClonotypeFile(string filename, int _minSize)
        {
            Dictionary<int, Clonotype> cList = new Dictionary<int, Clonotype>();
            Table table = new Table(filename);
            for (int row = 1; row < table.NRows; row++)
            {
                if (int.Parse(table.Data[row, 6]) >= _minSize)
                {
                    Clonotype c = new Clonotype();
                    int ID = int.Parse(table.Data[row, 0]);
                    c.VGene = table.Data[row, 1];
                    c.JGene = table.Data[row, 2];
                    string agsSeq = table.Data[row, 3];

                    c.CDR3 = new Polynucleotide<double[]>(table.Data[row, 0], Converter.ToPMFs(agsSeq.ToArray()));
                    cList.Add(ID, c);
                }
            }
            return cList;
        }
        public void ReadClonotypeFile(string filename)
        {
            clonotypes = ReadClonotypeFile(filename, minSize);
        }
        private void readAssignments(string filename)
        {

            // Column layout depends on the extension: in a .csv the ID is column 0 and the
            // sequence name column 1; any other file has them swapped. Row 0 is skipped as a
            // header.
            int z = 1;
            int seqCol = 0;
            if (Path.GetExtension(filename) == ".csv")
            {
                z = 0;
                seqCol = 1;
            }

            Table table = new Table(filename);
            for (int row = 1; row < table.NRows; row++)
            {
                int i = int.Parse(table.Data[row,z]);
                if (clonotypes.ContainsKey(i))
                {
                    if (!membership.ContainsKey(i))
                    {
                        membership.Add(i, new List<string>());
                    }
                    membership[i].Add(table.Data[row, seqCol]);
                }
            }
        }
        /// <summary>
        /// Unlike readAssignments, this keeps every ID in the file, not just those in a loaded
        /// clonotype set, and needs no prior state.
        /// </summary>
        public static Dictionary<int, List<string>> ReadAssignments(string filename)
        {
            Dictionary<int, List<string>> m = new Dictionary<int, List<string>>();
            int z = 1;
            int seqCol = 0;
            if (Path.GetExtension(filename) == ".csv")
            {
                z = 0;
                seqCol = 1;
            }

            Table table = new Table(filename);
            for (int row = 1; row < table.NRows; row++)
            {
                int i = int.Parse(table.Data[row, z]);
                if (!m.ContainsKey(i))
                {
                    m.Add(i, new List<string>());
                }
                m[i].Add(table.Data[row, seqCol]);
            }
            return m;
        }

        // Placement methods
        public IntDoublePair PlaceSequenceClonotype(CloneSequenceInfo cloneSequenceInfo)
        {
            // Starts at negative infinity with key -1, so if no clonotype is compatible the result
            // is (-1, -Infinity); because the comparison is strict, a tie keeps the first
            // clonotype met.
            double maxZ = double.NegativeInfinity;
            int maxK = -1;
            foreach (KeyValuePair<int, Clonotype> clan in clonotypes)
            {
                if (Clonotype.AreCompatible(clan.Value, cloneSequenceInfo))
                {
                    double z = Bayeserizer.Z(clan.Value.CDR3.Seq, cloneSequenceInfo.CDR3.Seq, cloneSequenceInfo.Mu);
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
        /// Same scan as above, but the query is a Clonotype and the mu value comes from the caller
        /// rather than from the query.
        /// </summary>
        public IntDoublePair PlaceSequenceClonotype(Clonotype clonotype, double mu)
        {
            double maxZ = double.NegativeInfinity;
            int maxK = -1;
            foreach (KeyValuePair<int, Clonotype> clan in clonotypes)
            {
                if (Clonotype.AreCompatible(clan.Value, clonotype))
                {
                    double z = Bayeserizer.Z(clan.Value.CDR3.Seq, clonotype.CDR3.Seq, mu);
                    if (z > maxZ)
                    {
                        maxZ = z;
                        maxK = clan.Key;
                    }
                }
            }
            return new IntDoublePair() { Integer = maxK, Real = maxZ };
        }

    }
}
