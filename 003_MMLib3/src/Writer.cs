/*
 * Formats polynucleotides and pairwise alignments as FASTA, FASTQ, PHYLIP and a tab-separated
 * probability table, as strings or files. Alignment writers walk pp.Index, whose rows each hold
 * one position per sequence, negative for a gap, and emit one column per row. The byte overloads
 * turn nucleotide codes into characters. WriteFastaConsensus merges two aligned reads into one
 * sequence, choosing residues by quality through consensus.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace MMLib3 {
    public static class Writer {
        /// <summary>
        /// Writes the string from the string-returning overload to a file, replacing any existing
        /// one.
        /// </summary>
        public static void WriteFasta(PolynucleotidePair<byte, byte> pp, string filename) { 
            using(StreamWriter sw= File.CreateText(filename)) {
                sw.Write(Writer.WriteFasta(pp));
            }
        }
        public static string WriteFasta(PolynucleotidePair<byte, byte> pp) {
            int alignLength= pp.Index.GetLength(0);
            StringBuilder sb= new StringBuilder();
            sb.AppendLine(">"+pp.PolyNuc0.Name);
            // Each alignment row gives one character: the residue at the stored position, or '-'
            // when the position is negative.
            for (int i = 0; i < alignLength; i++) {
                if (pp.Index[i][0] >= 0)
                    sb.Append(NucleotideChars.Symbols[pp.PolyNuc0.Seq[pp.Index[i][0]]]);
                else
                    sb.Append('-');
            }
            sb.AppendLine();
            sb.Append(">"+pp.PolyNuc1.Name+"\n");
            for (int i = 0; i < alignLength; i++) {
                if (pp.Index[i][1] >= 0)
                    sb.Append(NucleotideChars.Symbols[pp.PolyNuc1.Seq[pp.Index[i][1]]]);
                else
                    sb.Append('-');
            }
            sb.AppendLine();
            return (sb.ToString());
        }
        /// <summary>
        /// Writes four lines per record and repeats the name on the '+' line; each quality byte b
        /// becomes the character b+33, the inverse of ReadFastq, so every record needs Qual.
        /// </summary>
        public static void WriteFastq(PolynucleotideCollection<char> pc, string filename) { 
            int qbase= -(int)'!';
            using(StreamWriter sw= File.CreateText(filename)) { 
                foreach(Polynucleotide<char> p in pc) {
                    sw.WriteLine("@"+p.Name);
                    sw.WriteLine(new string(p.Seq));
                    sw.WriteLine("+"+p.Name);
                    foreach(byte b0 in p.Qual) sw.Write((char)(b0-qbase));
                    sw.WriteLine();
                }
            }
        }
        /// <summary>
        /// Writes the full sequences, not only the aligned span, padding with dashes so both rows
        /// line up. For example, with first row (2,5), sequence 0 gets three dashes and its
        /// residues 0 and 1, while sequence 1 gets residues 0 to 4. The first and last rows of
        /// Index are read as positions in both sequences, so neither may be a gap.
        /// </summary>
        public static string WriteFastaComplete(PolynucleotidePair<byte, byte> pp) {
            int alignLength= pp.Index.GetLength(0);
            StringBuilder sb= new StringBuilder();
            sb.AppendLine(">"+pp.PolyNuc0.Name);
            if (pp.Index[0][0] < pp.Index[0][1]) {
                sb.Append('-',pp.Index[0][1]-pp.Index[0][0]);
            }
            if (pp.Index[0][0] > 0 ) sb.Append(Converter.ToChars(pp.PolyNuc0.Subsequence(0,pp.Index[0][0]-1)));
            for (int i = 0; i < alignLength; i++) {
                if (pp.Index[i][0] >= 0)
                    sb.Append(NucleotideChars.Symbols[pp.PolyNuc0.Seq[pp.Index[i][0]]]);
                else
                    sb.Append('-');
            }
            // The suffix is appended when any residue follows the last aligned position.
            if(pp.PolyNuc0.Seq.Length>pp.Index[alignLength-1][0]+1) sb.Append(Converter.ToChars(pp.PolyNuc0.Subsequence(pp.Index[alignLength-1][0]+1, pp.PolyNuc0.Seq.Length-1)));
            // Tail lengths include the last aligned residue; for example, with lengths 10 and 12
            // and last row (7,8), they are 3 and 4, so one dash is added to sequence 0.
            if (pp.PolyNuc0.Seq.Length - pp.Index[alignLength - 1][0] < pp.PolyNuc1.Seq.Length - pp.Index[alignLength - 1][1]) {
                sb.Append('-',(pp.PolyNuc1.Seq.Length-pp.Index[alignLength-1][1])-(pp.PolyNuc0.Seq.Length-pp.Index[alignLength-1][0]));
            }
            sb.AppendLine();
            sb.Append(">"+pp.PolyNuc1.Name+"\n");
            if (pp.Index[0][1] < pp.Index[0][0]) {
                sb.Append('-',pp.Index[0][0]-pp.Index[0][1]);
            }
            if (pp.Index[0][1] > 0 ) sb.Append(Converter.ToChars(pp.PolyNuc1.Subsequence(0,pp.Index[0][1]-1)));
            for (int i = 0; i < alignLength; i++) {
                if (pp.Index[i][1] >= 0)
                    sb.Append(NucleotideChars.Symbols[pp.PolyNuc1.Seq[pp.Index[i][1]]]);
                else
                    sb.Append('-');
            }
              if(pp.PolyNuc1.Seq.Length>pp.Index[alignLength-1][1]+1) sb.Append(Converter.ToChars(pp.PolyNuc1.Subsequence(pp.Index[alignLength-1][1]+1, pp.PolyNuc1.Seq.Length-1)));
            if (pp.PolyNuc1.Seq.Length - pp.Index[alignLength - 1][1] < pp.PolyNuc0.Seq.Length - pp.Index[alignLength - 1][0]) {
                sb.Append('-',(pp.PolyNuc0.Seq.Length-pp.Index[alignLength-1][0])-(pp.PolyNuc1.Seq.Length-pp.Index[alignLength-1][1]));
            }
            sb.AppendLine();
            return (sb.ToString());
        }

        /// <summary>
        /// Quality margin used by consensus: one read's residue wins only when its quality exceeds
        /// the other's by more than this.
        /// </summary>
        private static double threshold= 4.77;

        /// <summary>
        /// Takes n2 when q1 is below q2 by more than the threshold, n1 in the mirror case, and
        /// otherwise the bitwise OR of both codes, combining their symbol bits. For example, q1 =
        /// 20 and q2 = 30 gives n2, while q1 = 28 and q2 = 30 gives n1 | n2.
        /// </summary>
        private static char consensus(byte n1, byte q1, byte n2, byte q2) {
            if (q1 < q2-Writer.threshold) {
                return (Converter.ToChar(n2));
            } else if (q2 < q1-Writer.threshold) {
                return (Converter.ToChar(n1));
            } else {
                return (Converter.ToChar((byte)(n1 | n2)));
            }
        }

        /// <summary>
        /// Merges two overlapping reads into one sequence under PolyNuc0's name, so both reads need
        /// Qual. The prefix comes from the read with more residues before the first aligned row,
        /// the aligned rows follow, then the longer tail.
        /// </summary>
        public static string WriteFastaConsensus(PolynucleotidePair<byte, byte> pp) {
            int alignLength= pp.Index.GetLength(0);
            StringBuilder sb= new StringBuilder();
            sb.AppendLine(">"+pp.PolyNuc0.Name);

            // When read 1 has the longer prefix, its first nterm0 residues stand alone and the
            // rest pair with read 0 from its start; for example, first row (2,5) gives nterm0 = 3,
            // so residues 0 to 2 of read 1 are copied and residues 3 and 4 are merged with
            // residues 0 and 1 of read 0.
            if (pp.Index[0][0] <= pp.Index[0][1]) {
                int nterm0= pp.Index[0][1]-pp.Index[0][0];
                for (int i = 0; i < nterm0; i++) {
                    sb.Append(Converter.ToChar(pp.PolyNuc1.Seq[i]));
                }
                for (int i = nterm0; i < pp.Index[0][1]; i++) {
                    sb.Append(Writer.consensus(pp.PolyNuc1.Seq[i],pp.PolyNuc1.Qual[i],pp.PolyNuc0.Seq[i-nterm0],pp.PolyNuc0.Qual[i-nterm0]));
                }
            } else {
                int nterm1= pp.Index[0][0]-pp.Index[0][1];
                for (int i = 0; i < nterm1; i++) {
                    sb.Append(Converter.ToChar(pp.PolyNuc0.Seq[i]));
                }
                for (int i = nterm1; i < pp.Index[0][0]; i++) {
                    sb.Append(Writer.consensus(pp.PolyNuc0.Seq[i],pp.PolyNuc0.Qual[i],pp.PolyNuc1.Seq[i-nterm1],pp.PolyNuc1.Qual[i-nterm1]));
                }
            }
            // A row with both positions merges them, a row with one copies that residue, and a row
            // with neither gives '-'.
            for (int i = 0; i < alignLength; i++) {
                if (pp.Index[i][0] >= 0 && pp.Index[i][1] >= 0) {
                    sb.Append(Writer.consensus(pp.PolyNuc0.Seq[pp.Index[i][0]],pp.PolyNuc0.Qual[pp.Index[i][0]],pp.PolyNuc1.Seq[pp.Index[i][1]],pp.PolyNuc1.Qual[pp.Index[i][1]]));
                } else if (pp.Index[i][0] >= 0) {
                    sb.Append(Converter.ToChar(pp.PolyNuc0.Seq[pp.Index[i][0]]));
                } else if (pp.Index[i][1] >= 0) {
                    sb.Append(Converter.ToChar(pp.PolyNuc1.Seq[pp.Index[i][1]]));
                } else {
                    sb.Append('-');
                }
            }
            // endPos counts residues from the last aligned one to the end, inclusive; offsets
            // below the smaller count are merged and the rest of the longer tail is copied. For
            // example, endPos0 = 3 and endPos1 = 4 merge offsets 1 and 2 and copy offset 3 from
            // read 1.
            int endPos0 = pp.PolyNuc0.Seq.Length-pp.Index[alignLength-1][0];
            int endPos1 = pp.PolyNuc1.Seq.Length-pp.Index[alignLength-1][1];
            if (endPos1 >= endPos0) {
                for (int i = 1; i < endPos0; i++) {
                    sb.Append(Writer.consensus(pp.PolyNuc0.Seq[pp.Index[alignLength-1][0]+i],pp.PolyNuc0.Qual[pp.Index[alignLength-1][0]+i],pp.PolyNuc1.Seq[pp.Index[alignLength-1][1]+i],pp.PolyNuc1.Qual[pp.Index[alignLength-1][1]+i]));
                }
                for (int i = endPos0; i < endPos1; i++) {
                    sb.Append(Converter.ToChar(pp.PolyNuc1.Seq[pp.Index[alignLength-1][1]+i]));
                }
            } else {
                for (int i = 1; i < endPos1; i++) {
                    sb.Append(Writer.consensus(pp.PolyNuc1.Seq[pp.Index[alignLength-1][1]+i] ,pp.PolyNuc1.Qual[pp.Index[alignLength-1][1]+i],pp.PolyNuc0.Seq[pp.Index[alignLength-1][0]+i],pp.PolyNuc0.Qual[pp.Index[alignLength-1][0]+i]));
                }
                for (int i = endPos1; i < endPos0; i++) {
                    sb.Append(Converter.ToChar(pp.PolyNuc0.Seq[pp.Index[alignLength-1][0]+i]));
                }
            }
            sb.AppendLine();
            return (sb.ToString());
        }
        public static void WriteFasta(PolynucleotidePair<char, char> pp, string filename) { 
            using(StreamWriter sw= File.CreateText(filename)) {
                sw.Write(Writer.WriteFasta(pp));
            }
        }
        /// <summary>
        /// Unlike the byte overload, this one checks Index for null, and characters are written as
        /// stored.
        /// </summary>
        public static string WriteFasta(PolynucleotidePair<char, char> pp) {
            if(pp.Index==null) throw(new ArgumentException("The pair index is null."));
            StringBuilder oSB= new StringBuilder();
            int alignlength= pp.Index.GetLength(0);
            oSB.AppendLine(">"+pp.PolyNuc0.Name);
            for(int i=0;i<alignlength;i++) {
                if(pp.Index[i][0]>=0) oSB.Append(pp.PolyNuc0.Seq[pp.Index[i][0]]);
                else oSB.Append('-');
            }
            oSB.AppendLine();
            oSB.AppendLine(">"+pp.PolyNuc1.Name);
            for(int i=0;i<alignlength;i++) {
                if(pp.Index[i][1]>=0) oSB.Append(pp.PolyNuc1.Seq[pp.Index[i][1]]);
                else oSB.Append('-');
            }
            oSB.AppendLine();
            return(oSB.ToString());
        }
        public static void WriteFasta(PolynucleotideCollection<char> pc,string filename) {
            using (StreamWriter oSW=File.CreateText(filename)) {
                foreach (Polynucleotide<char> pn in pc) {
                    oSW.WriteLine(">"+pn.Name);
                    oSW.WriteLine(new string(pn.Seq));
                }
            }
        }
        public static string WriteFasta(PolynucleotideCollection<char> pc) {
            StringBuilder oSB= new StringBuilder();
            foreach (Polynucleotide<char> pn in pc) {
                oSB.AppendLine(">" + pn.Name);
                oSB.AppendLine(new string(pn.Seq));
            }
            return(oSB.ToString());

        }
        public static string WriteFasta(Polynucleotide<char> p) {
            StringBuilder sb= new StringBuilder();
            sb.AppendLine(">"+p.Name);
            foreach(char c in p.Seq) sb.Append(c);
            sb.AppendLine();
            return (sb.ToString());
        }
        /// <summary>
        /// Byte codes are turned into characters with Converter.ToChar.
        /// </summary>
        public static string WriteFasta(Polynucleotide<byte> p) {
            StringBuilder sb= new StringBuilder();
            sb.AppendLine(">"+p.Name);
            foreach(byte c in p.Seq) sb.Append(Converter.ToChar(c));
            sb.AppendLine();
            return (sb.ToString());
        }
        /// <summary>
        /// The header gives the member count and MaxLength; each name is cut or space-padded to 10
        /// characters, for example seq1 plus six spaces, and sequences are not padded to a common
        /// length.
        /// </summary>
        public static string WritePhylip(PolynucleotideCollection<char> pc) { 
            StringBuilder sb= new StringBuilder();
            int length= pc.MaxLength;
            sb.Append(pc.Count+" "+length+"\r\n");
            foreach (Polynucleotide<char> p in pc) {
                int nameLength= p.Name.Length;
                sb.Append(p.Name.Substring(0,Math.Min(10,nameLength)));
                for (int i = 0; i < 10-nameLength; i++) { 
                    sb.Append(' ');
                }
                sb.Append((new string(p.Seq))+"\r\n");
            }
            return (sb.ToString());
        }
        /// <summary>
        /// Writes a header row of position indices from 0, then per record Dim rows labeled by the
        /// symbol whose code is 2 to the power j, and an Error row of 1 minus the largest
        /// probability at each position, for example 1.000E-001 when the largest is 0.9.
        /// </summary>
        public static void WriteNTPMF(string filename, PolynucleotideCollection<double[]> pc) {
            using(StreamWriter sw= File.CreateText(filename)) {
                sw.Write("title\tNucleotide");
                for(int i=0; i<pc.MaxLength; i++) sw.Write("\t"+i);
                sw.WriteLine();
                foreach(Polynucleotide<double[]> p in pc) {
                    for(int j=0;j<NucleotidePMFs.Dim;j++) {
                        sw.Write(p.Name+"\t"+NucleotideChars.Symbols[(int)Math.Pow(2,j)]);
                        for(int i=0;i<p.Seq.Length;i++) {
                            sw.Write("\t"+p.Seq[i][j].ToString("E3"));
                        }
                        sw.WriteLine();
                    }
                    sw.Write(p.Name+"\tError");
                    for(int i=0;i<p.Seq.Length;i++) {
                        sw.Write("\t"+(1-p.Seq[i].Max()).ToString("E3"));
                    }
                    sw.WriteLine();
                }
            }
        }
    }
}
