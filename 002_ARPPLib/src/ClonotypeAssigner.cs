/*
 * Groups reads into clones. ReadSummary must run first: it loads the reads from a table, turns
 * each CDR3 into probability vectors and drops the empty ones. MakeAssignments then places the
 * reads greedily in file order. Each read is scored with Bayeserizer.Z against every clone that
 * has the same genes and CDR3 length, and it either joins the best clone or founds a new one.
 * Write emits a clonotype table and a read-to-clone table, and ReadAssignments rebuilds one clone
 * from those files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMLib3;
using TBKMath;
using System.IO;

namespace ARPPLib
{
    public class ClonotypeAssigner 
    {
        /// <summary>
        /// Holds clones in creation order, and each clone's CDR3 name equals its index here.
        /// </summary>
        private List<Clone> clones;
        /// <summary>
        /// Stays null until ReadSummary runs, so Count, MakeAssignments and GetPairedZ need
        /// ReadSummary first.
        /// </summary>
        private List<CloneSequenceInfo> reads;

        public int Count { get { return reads.Count(); } }
        /// <summary>
        /// Taken before clean() runs, so it can exceed Count. Rows marked "No CDR3" are never
        /// counted.
        /// </summary>
        public int RawCount;
        public string Filename;
        /// <summary>
        /// Scales each read's Mu before Z is computed, so a Mu of 0.02 is scored as 0.03.
        /// </summary>
        public double MuMultiplier = 1.5;
       
        public ClonotypeAssigner()
        {
            clones = new List<Clone>();
        }

        /// <summary>
        /// Write emits its per-clone columns in this order, and ReadAssignments reads the clone ID,
        /// V gene, J gene and CDR3 from the first four.
        /// </summary>
        public string ClonotypeHeader { get { return "CloneID\tVGene\tJGene\tCDR3\tCDR3Length\tS-Index\t#Members\tMeanMuFreq"; } }
        public string CloneAssignmentsHeader { get { return "ReadID\tCloneID\tCDR3\tCDR3Length\tCDR3Mismatches\tVMuFreq"; } }


        public void ReadSummary(string filename)
        {
            Filename = Path.GetFileNameWithoutExtension(filename);
            reads = ReadCloneSequenceInfo(filename);
            RawCount = reads.Count();
            clean();
        }

        /// <summary>
        /// Reads a _Clonotype file, a _CloneAssignments file and a FASTA reference file, and collects the sequences of one clone
        /// </summary>
        /// <param name="cloneID"></param>
        /// <param name="filenames"></param>
        /// <returns></returns>
        public ClonalSequences ReadAssignments(int cloneID, string[] filenames)
        {
            Table tbl = new Table(filenames[0]);
            Clonotype cType = new Clonotype();
            // Row 0 is the header. If no row has the ID, cType comes back with null genes and
            // CDR3.
            for (int i = 1; i < tbl.NRows; i++)
            {
                int tempID = int.Parse(tbl.Data[i, 0]);
                if (tempID == cloneID)
                {
                    cType.VGene = tbl.Data[i, 1];
                    cType.JGene = tbl.Data[i, 2];
                    string s = tbl.Data[i, 3];
                    cType.CDR3 = new Polynucleotide<double[]>(tbl.Data[i, 0], Converter.ToPMFs(s.ToCharArray()));
                    break;
                }
            }

            PolynucleotideCollection<byte> clonalSeqs = new PolynucleotideCollection<byte>();
            List<string> clonalNames = new List<string>();
            // In this file the read ID is in column 0 and the clone ID in column 1, as Write
            // produces them.
            tbl = new Table(filenames[1]);
            for (int i = 1; i < tbl.NRows; i++)
            {
                int tempID = int.Parse(tbl.Data[i, 1]);
                if (tempID == cloneID) 
                {
                    clonalNames.Add(tbl.Data[i, 0]);
                }
            }

            // Read the original reference file to get the original consensus CDR3 sequences ... This 
            // works much better than trying to recapitulate assignSequences (removes errors)
            PolynucleotideCollection<char> pcoll = Reader.ReadFasta(filenames[2], false);
            foreach (string s in clonalNames)
                clonalSeqs.AddMember(Converter.ToPolynucleotideByte(pcoll[s]));

            return new ClonalSequences() { Clonotype = cType, Polynucleotides = clonalSeqs };
        }

        /// <summary>
        /// Drops reads whose CDR3 is null or empty. The backward loop keeps the indices of
        /// unvisited items valid while RemoveAt shifts later items down.
        /// </summary>
        private void clean()
        {
            // remove cases that don't have systematic CDR3 sequences
            for (int i = reads.Count - 1; i >= 0; i--)
            {
                if (reads[i].CDR3.Seq == null || reads[i].CDR3.Seq.Length == 0)
                    reads.RemoveAt(i);
            }
        }

        public static void Clean(ref List<CloneSequenceInfo> reads)
        {
            // remove cases that don't have systematic CDR3 sequences
            for (int i = reads.Count - 1; i >= 0; i--)
            {
                if (reads[i].CDR3.Seq == null || reads[i].CDR3.Seq.Length == 0)
                    reads.RemoveAt(i);
            }
         }


        /// <summary>
        /// Ties go to the earliest clone because the comparison is strict. A clone's profile is its
        /// founding read's posterior and is never updated, so placement depends on read order.
        /// </summary>
        private void placeSequence(CloneSequenceInfo read)
        {
            double maxZ = double.NegativeInfinity;
            Clone maxClone = null;
            foreach (Clone c in clones)
            {
                if (Clonotype.AreCompatible(c.Clonotype, read))
                {
                    double Z = Bayeserizer.Z(c.Clonotype.CDR3.Seq, read.CDR3.Seq, MuMultiplier * read.Mu);
                    if (Z > maxZ)
                    {
                        maxZ = Z;
                        maxClone = c;
                    }
                }
            }

            // quite arbitrary!
            if (maxZ > -1.96)
            {
                // Reached only when some compatible clone scored above -1.96. With no compatible
                // clone, maxZ stays at negative infinity and the read founds a new clone.
                maxClone.AddMember(read);
            }
            else
            {
                var newC = new Clone(read);
                // The clone is named by the count taken before it is added, so IDs run 0, 1, 2 and
                // so on.
                newC.Clonotype.CDR3.Name = clones.Count().ToString();
                clones.Add(newC);
            }
        }


        /// <summary>
        /// Emits lines of the form name, name, Z for pairs of reads that share genes and CDR3
        /// length. With queryIndex set, it lists that read's pairs, including the read paired with
        /// itself.
        /// </summary>
        public string GetPairedZ(int queryIndex = -1)
        {
            string output = string.Empty;
            if (queryIndex > -1)
            {
                for (int i = 0; i < reads.Count; i++)
                {
                    if (CloneSequenceInfo.AreConsistent(reads[queryIndex], reads[i]))
                    {
                        // Combines the two reads' rates: with both Mu at 0.1, this gives 0.2 -
                        // 0.04/3, about 0.1867.
                        double mu = reads[queryIndex].Mu + reads[i].Mu - 4 * (reads[queryIndex].Mu * reads[i].Mu) / 3;
                        double Z = Bayeserizer.Z(reads[queryIndex].CDR3.Seq, reads[i].CDR3.Seq, mu);
                        output += reads[queryIndex].CDR3.Name + "\t" + reads[i].CDR3.Name + "\t" + Z + "\n";
                    }
                }
            }
            else
            {
                for (int i = 0; i < reads.Count; i++)
                {
                    for (int j = i + 1; j < reads.Count; j++)
                    {
                        if (CloneSequenceInfo.AreConsistent(reads[i], reads[j]))
                        {
                            double mu = reads[i].Mu + reads[j].Mu - 4 * (reads[i].Mu * reads[j].Mu) / 3;
                            double Z = Bayeserizer.Z(reads[i].CDR3.Seq, reads[j].CDR3.Seq, mu);
                            output += reads[i].CDR3.Name + "\t" + reads[j].CDR3.Name + "\t" + Z + "\n";
                        }
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Works like placeSequence but on a list and multiplier supplied by the caller.
        /// </summary>
        public static void PlaceSequence(CloneSequenceInfo _read, ref List<Clone> _clones, double muMultiplier)
        {
            double maxZ = double.NegativeInfinity;
            Clone maxClone = null;
            foreach (Clone c in _clones)
            {
                if (Clonotype.AreCompatible(c.Clonotype, _read))
                {
                    double Z = Bayeserizer.Z(c.Clonotype.CDR3.Seq, _read.CDR3.Seq, muMultiplier * _read.Mu);
                    if (Z > maxZ)
                    {
                        maxZ = Z;
                        maxClone = c;
                    }
                }
            }

            // quite arbitrary!
            if (maxZ > -1.96)
            {
                maxClone.AddMember(_read);
            }
            else
            {
                var newC = new Clone(_read);
                newC.Clonotype.CDR3.Name = _clones.Count().ToString();
                _clones.Add(newC);
            }
        }

        /// <summary>
        /// MeanMu is computed only after all placements, because later reads can still join a
        /// clone.
        /// </summary>
        public void MakeAssignments()
        {
            foreach (CloneSequenceInfo read in reads) {
                placeSequence(read);
            }

            foreach (Clone c in clones)
                c.GetMeanMu();
        }

        public void Write(string path)
        {
            // The file names join path, a backslash and the base name set by ReadSummary.
            using (StreamWriter tw = File.CreateText(path + "\\" + Filename + "Clonotypes.txt"))
            {

                tw.WriteLine(ClonotypeHeader);
                foreach (Clone c in clones)
                {
                    tw.Write(c.Clonotype.CDR3.Name + "\t" + c.Clonotype.VGene + "\t" + c.Clonotype.JGene + "\t");

                    string s = new string(Converter.ToChars(c.Clonotype.CDR3.Seq));
                    // The S-Index is H of the profile with itself, the sum of squared
                    // probabilities over positions, so a fully certain CDR3 of length 12 scores
                    // 12.
                    tw.WriteLine(s + "\t" + s.Length + "\t" + Bayeserizer.H(c.Clonotype.CDR3.Seq, c.Clonotype.CDR3.Seq) + "\t" + c.Members.Count + "\t" + c.MeanMu);
                }
            }

            using (StreamWriter tw = File.CreateText(path + "\\" + Filename + "CloneAssignments.txt"))
            {

                tw.WriteLine(this.CloneAssignmentsHeader);
                foreach (Clone c in clones)
                {
                    foreach (CloneSequenceInfo info in c.Members)
                    {
                        tw.Write(info.CDR3.Name + "\t" + c.Clonotype.CDR3.Name);

                        
                        string s = new string(Converter.ToChars(info.CDR3.Seq));
                        // For two one-hot sequences this equals the count of positions where they
                        // differ.
                        double hamming = Bayeserizer.GenHamming(info.CDR3, c.Clonotype.CDR3);

                        tw.WriteLine("\t" + s + "\t" + s.Length + "\t" + hamming + "\t" + info.Mu);

                    }
                }
            }

        }


        /// <summary>
        /// Finds columns by header name, so their order may vary, and throws IOException if any of
        /// the six headers is missing.
        /// </summary>
        public static List<CloneSequenceInfo> ReadCloneSequenceInfo(string filename)
        {
            Table tbl = new Table(filename);
            
            // columns we need
            Dictionary<string, int> columns = new Dictionary<string, int>()
            {
                { "READID", -1 },
                { "VGene", -1 },
                { "JGene", -1 },
                { "CDR3", -1 },
                { "#VHBases", -1 },
                { "#VHSubstitutions", -1 }
            };

            // find the position of these columns
            for (int i = 0; i < tbl.NColumns; i++)
            {
                if (columns.ContainsKey(tbl.Data[0, i]))
                    columns[tbl.Data[0, i]] = i;
            }

            // throw an exception if a column is missing
            foreach (var key in columns)
            {
                if (key.Value < 0)
                    throw new IOException("Column header " + key.Key + "not found in " + filename + ".");
            }

            // ok, all pre-flight checks passed, let's get to parsing
            List<CloneSequenceInfo> infos = new List<CloneSequenceInfo>();

            for (int i = 1; i < tbl.NRows; i++)
            {
                string item = tbl.Data[i, columns["CDR3"]];
                if (item == "No CDR3")
                    continue;

                CloneSequenceInfo info = new CloneSequenceInfo();

                // Drops the allele suffix after '*', so IGHV1-2*01 and IGHV1-2*02 count as the
                // same gene.
                info.VGene = tbl.Data[i, columns["VGene"]].Split(new char[] { '*' })[0];
                info.JGene = tbl.Data[i, columns["JGene"]].Split(new char[] { '*' })[0];

                int vhBases, vhSubstitutions;

                int.TryParse(tbl.Data[i, columns["#VHBases"]], out vhBases);
                int.TryParse(tbl.Data[i, columns["#VHSubstitutions"]], out vhSubstitutions);
                // A failed TryParse leaves 0. With 5 substitutions over 290 bases, Mu is 6/300 =
                // 0.02, and two empty fields give 1/10 = 0.1.
                info.Mu = (vhSubstitutions + 1) / (vhBases + 10d);

                try
                {
                    double[][] pmfs = Converter.ToPMFs(item.ToCharArray());
                    info.CDR3 = new Polynucleotide<double[]>(tbl.Data[i, columns["READID"]], pmfs);
                }
                catch
                {
                    // A failed conversion leaves an empty profile named from column 0, which
                    // clean() later removes.
                    info.CDR3 = new Polynucleotide<double[]>(tbl.Data[i, 0], new double[0][]);
                }

                infos.Add(info);
            }

            // return what have we've read
            return infos;
        }

    }
}
