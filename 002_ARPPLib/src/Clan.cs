/*
 * Collects the members of one clan in two steps. RetrieveNamesFromRearrangementSummary scans a
 * summary table for reads whose V gene, J gene and CDR3 length match this clan's fields.
 * RetrieveFromSequenceFile then pulls those reads from a FASTA or FASTQ file. VGene, JGene and
 * CDR3Length must be set before the first call, and the name step must run before the sequence
 * step, because the second reads MemberNames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MMLib3;
using TBKMath;

namespace ARPPLib
{
    public class Clan
    {
        public string VGene;
        public string JGene;
        public int CDR3Length;

        public List<string> MemberNames;
        public PolynucleotideCollection<char> Members;

        /// <summary>
        /// Set from whether VGene and JGene carry an allele suffix; when true, table entries are
        /// cut at '*' before comparison, so any allele of the gene matches.
        /// </summary>
        private bool ignoreVAlleles;
        private bool ignoreJAlleles;

        public void RetrieveNamesFromRearrangementSummary(string filename)
        {
            Table table = new Table(filename);
            int vColumn = 0;
            int jColumn = 0;
            int nameColumn = 0;
            int cdr3lColumn = 0;

            // Columns are found by header text in row 0; a header that is absent leaves its index
            // at 0, so lookups for it read the first column.
            for (int tableColumn = 0; tableColumn < table.NColumns; tableColumn++)
            {
                if (table.Data[0, tableColumn] == "READID")
                {
                    nameColumn = tableColumn;
                }
                else if (table.Data[0, tableColumn] == "VGene")
                {
                    vColumn = tableColumn;
                }
                else if (table.Data[0, tableColumn] == "JGene")
                {
                    jColumn = tableColumn;
                }
                else if (table.Data[0, tableColumn] == "CDR3Length")
                {
                    cdr3lColumn = tableColumn;
                }
            }

            // A target such as "V1*02" keeps alleles and needs an exact match; a bare "V1" sets
            // ignoreVAlleles, so a row's "V1*02" is cut to "V1" and matches.
            if (VGene.Contains('*'))
            {
                ignoreVAlleles = false;
            }
            else
            {
                ignoreVAlleles = true;
            }

            if (JGene.Contains('*'))
            {
                ignoreJAlleles = false;
            }
            else
            {
                ignoreJAlleles = true;
            }

            // This local shadows the field; each row's parsed length is compared with
            // this.CDR3Length, and rows whose length does not parse are skipped.
            int CDR3Length = int.MinValue;
            MemberNames = new List<string>();
            for (int row = 1; row < table.NRows; row++)
            {
                if (int.TryParse(table.Data[row, cdr3lColumn], out CDR3Length))
                {
                    if (CDR3Length == this.CDR3Length)
                    {
                        string thisV = table.Data[row, vColumn];
                        if (ignoreVAlleles)
                        {
                            thisV = thisV.Split('*')[0];
                        }
                        if (thisV == VGene)
                        {
                            string thisJ = table.Data[row, jColumn];
                            if (ignoreJAlleles)
                            {
                                thisJ = thisJ.Split('*')[0];
                            }
                            if (thisJ == JGene)
                            {
                                MemberNames.Add(table.Data[row, nameColumn]);
                            }
                        }
                    }
                }
            }
        }
        public void RetrieveFromSequenceFile(string filename)
        {
            PolynucleotideCollection<char> pc;
            // Only an exact lowercase ".fastq" extension selects the FASTQ reader; every other
            // extension is read as FASTA.
            if (Path.GetExtension(filename) == ".fastq")
            {
                pc = Reader.ReadFastq(filename);
            }
            else
            {
                pc = Reader.ReadFasta(filename, false);
            }

            // Names absent from the sequence file are skipped, so Members can be smaller than
            // MemberNames; members are added in MemberNames order.
            Members = new PolynucleotideCollection<char>();
            foreach (string seqName in MemberNames)
            {
                if (pc.Contains(seqName))
                {
                    Members.AddMember(pc[seqName]);
                }
            }
        }
    }
}
