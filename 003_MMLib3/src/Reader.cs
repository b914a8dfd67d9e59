/*
 * Reads FASTA, FASTQ and a tab-separated probability format into polynucleotide collections, and
 * writes or parses FASTA text. The FASTA readers gather sequence lines into a buffer until the
 * next '>' header, then build a record, pass it through Clean and add it. Each file reader names
 * the collection after the file. ReadFasta filters records by name and by empty sequence, while
 * ReadFastaOrdered keeps every record in file order.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;

namespace MMLib3 {
    public static class Reader {
        private static int maxnameextensions= 100;
        public static PolynucleotideCollection<char> ReadFasta(string filename, bool keepDuplicateNames= false) {
            StringBuilder buffer= new StringBuilder();
            string name= string.Empty;
            PolynucleotideCollection<char> data=new PolynucleotideCollection<char>();
            using (StreamReader readr= File.OpenText(filename)) { 
                while (!readr.EndOfStream) {
                    string line= readr.ReadLine();
                    // Blank lines are skipped, and sequence lines are upper-cased before they are
                    // buffered, so Clean tests upper-case letters.
                    if(line!=string.Empty) {
                        if (line[0] == '>') {
                            // A header flushes the previous record only if it had sequence, so a
                            // header with no sequence lines is dropped; a name already present is
                            // dropped too, unless keepDuplicateNames renames it.
                            if (buffer.Length > 0) {
                                Polynucleotide<char> pn= new Polynucleotide<char>(name, buffer.ToString().ToCharArray());
                                Clean(ref pn.Seq);
                                if (!data.Contains(pn.Name)) {
                                    data.AddMember(pn);
                                }
                                else if (keepDuplicateNames) AddAndExtendName(data, pn);
                            }
                            buffer = new StringBuilder();
                            name = line.Substring(1).Trim();
                        } else {
                            buffer.Append(line.ToUpper());
                        }
                    }
                }
                // The last record has no following header, so it is flushed here under the same
                // rules.
                if (buffer.Length > 0) {
                    Polynucleotide<char> pn = new Polynucleotide<char>(name, buffer.ToString().ToCharArray());
                    Clean(ref pn.Seq);
                    if (!data.Contains(pn.Name)) {
                        data.AddMember(pn);
                    }
                    else if (keepDuplicateNames) AddAndExtendName(data, pn);
                }
            }
            data.Name= Path.GetFileNameWithoutExtension(filename).Split('\\').Last();
            return data;
        }
        public static PolynucleotideCollectionOrdered<char> ReadFastaOrdered(string filename) {
            StringBuilder buffer = new StringBuilder();
            string name = string.Empty;
            PolynucleotideCollectionOrdered<char> data = new PolynucleotideCollectionOrdered<char>();
            using (StreamReader readr = File.OpenText(filename)) {
                string line = readr.ReadLine();
                if (line[0] != '>') throw new FormatException("The file is not in FASTA format.");
                name = line.Substring(1).Trim();
                while (!readr.EndOfStream) {
                    line = readr.ReadLine();
                    if (line != string.Empty) {
                        // Unlike ReadFasta, every header here yields a record, even one with no
                        // sequence lines, and no name check is made before AddMember.
                        if (line[0] == '>') {
                            Polynucleotide<char> pn = new Polynucleotide<char>(name, buffer.ToString().ToCharArray());
                            Clean(ref pn.Seq);
                            data.AddMember(pn);
                            buffer = new StringBuilder();
                            name = line.Substring(1).Trim();
                        } else {
                            buffer.Append(line.ToUpper());
                        }
                    }
                }
                // The final record is added whenever the file had a header, so a trailing header
                // with no sequence still gives an empty record.
                Polynucleotide<char> pn1 = new Polynucleotide<char>(name, buffer.ToString().ToCharArray());
                Clean(ref pn1.Seq);
                data.AddMember(pn1);
            }
            data.Name= Path.GetFileNameWithoutExtension(filename).Split('\\').Last();
            return data;
        }
        /// <summary>
        /// Tries the suffixes .1, .2 and so on until a name is free, then renames p in place and
        /// adds it; for example, with x and x.1 present, a second x becomes x.2.
        /// </summary>
        private static void AddAndExtendName(PolynucleotideCollection<char> pc, Polynucleotide<char> p) { 
            string name= p.Name+".1";
            int i=1;
            while (pc.Contains(name)) { 
                i++;
                name= p.Name+"."+i.ToString();
            }
            p.Name=name;
            pc.AddMember(p);

        }
        /// <summary>
        /// Replaces, in place, each character not found in NucleotideChars.Symbols with 'N'.
        /// </summary>
        public static void Clean(ref char[] seq) {
            for (int i = 0; i < seq.Length; i++) {
                if (!(NucleotideChars.Symbols.Contains(seq[i])))
                    seq[i] = 'N';
            }
        }
        /// <summary>
        /// Parses four-line FASTQ records with a small state machine: Start waits for an '@' name
        /// line, the next line is taken whole as the sequence, a '+' line must follow or an
        /// Exception is thrown, and the quality line completes the record.
        /// </summary>
        public static PolynucleotideCollection<char> ReadFastq(string filename) {
            // qbase is -33, so quality characters are Phred+33: '!' gives 0 and 'I' (73) gives 40.
            int qbase= -(int)'!';
            FastqReaderState state = FastqReaderState.Start;
            StringBuilder buffer = new StringBuilder();
            string name = string.Empty;
            PolynucleotideCollection<char> data = new PolynucleotideCollection<char>();
            Polynucleotide<char> read = null;
            uint processedCount= 0;
            using (StreamReader readr = File.OpenText(filename)) {
                while (!readr.EndOfStream) {
                    string line = readr.ReadLine();
                    switch (state) { 
                        case FastqReaderState.Start:
                            if(line[0]=='@') {
                                read= new Polynucleotide<char>(line.Substring(1).Trim(),0);
                                state= FastqReaderState.ReadingSeq;
                            }
                            break;
                        case FastqReaderState.ReadingSeq:
                            // The sequence is stored as read, without upper-casing or Clean, and
                            // must fit on one line.
                            read.Seq= line.ToCharArray(); 
                            state= FastqReaderState.Waiting;
                            break;
                        case FastqReaderState.Waiting:
                            if(line[0]!='+') throw new Exception("Unexpected input: "+line);
                            state= FastqReaderState.ReadingQScore;
                            break;
                        case FastqReaderState.ReadingQScore:
                            read.Qual= new byte[line.Length];
                            for (int i = 0; i < line.Length; i++) read.Qual[i]= (byte)(line[i]+qbase);
                            state= FastqReaderState.Waiting;
                            // A read whose name is already present is discarded.
                            if (!data.Contains(read.Name)) data.AddMember(read);
                            processedCount++;
                            state= FastqReaderState.Start;
                            break;
                    }
                }
            }
            data.Name= Path.GetFileNameWithoutExtension(filename).Split('\\').Last();
            return data;
        }
        /// <summary>
        /// Each record is written as a header and a single sequence line, both ending in CRLF.
        /// </summary>
        public static string getFASTA(PolynucleotideCollection<char> pc) {
            StringBuilder oSB= new StringBuilder();
            foreach (Polynucleotide<char> p in pc) {
                oSB.Append(">" + p.Name + "\r\n" + new string(p.Seq) + "\r\n");
            }
            return (oSB.ToString());
        }
        /// <summary>
        /// Parses FASTA from a string split on '\n'. The '\r' that CRLF text, such as getFASTA's,
        /// leaves at the end of each line is dropped, and sequences are not cleaned.
        /// </summary>
        public static PolynucleotideCollection<char> ParseFasta(string buffer) { 
            StringBuilder sequence= new StringBuilder();
            string cname= string.Empty;
            PolynucleotideCollection<char> pnc= new PolynucleotideCollection<char>();
            string[] lines= buffer.Split('\n');
            foreach(string line in lines) {
                if (line != string.Empty) {
                    if (line[0] == '>') {
                        // As in ReadFasta, a header with no sequence is dropped, but names are not
                        // checked for duplicates here.
                        if(sequence.Length>0) pnc.AddMember(new Polynucleotide<char>(cname, sequence.ToString().ToCharArray()));
                        sequence= new StringBuilder();
                        cname= line.Substring(1).Trim();
                    } else {
                        sequence.Append(line.TrimEnd('\r').ToUpper());
                    }
                }
            }
            if(sequence.Length>0) pnc.AddMember(new Polynucleotide<char>(cname, sequence.ToString().ToCharArray()));
            return (pnc);
        }
        /// <summary>
        /// Reads the layout that WriteNTPMF writes: row 0 is a header, and each record starts a
        /// block whose first row gives the name in column 0 and positions from column 2 on.
        /// </summary>
        public static PolynucleotideCollection<double[]> ReadNTPMF(string filename) {
            TBKMath.RaggedTable table= new TBKMath.RaggedTable(filename);
            PolynucleotideCollection<double[]> oPNC= new PolynucleotideCollection<double[]>();
            oPNC.Name= Path.GetFileNameWithoutExtension(filename);
            // The stride of 6 steps over one block; WriteNTPMF writes Dim probability rows plus
            // one Error row per record, and only the first Dim rows are read back.
            for (int i = 1; i < table.NRows; i+=6) {
                double[][] ppmf= new double[table.Data[i].Count-2][];
                string name= table.Data[i][0]; 
                for (int j = 2; j < table.Data[i].Count; j++) {
                    int k= j-2;
                    ppmf[k]= new double[NucleotidePMFs.Dim];
                    for (int l = 0; l < NucleotidePMFs.Dim; l++) {
                        // Row i+l holds the probability of symbol l, and column k+2 holds position
                        // k.
                        ppmf[k][l]= Double.Parse(table.Data[i+l][k+2]); 
                    }
                }
                oPNC.AddMember(new Polynucleotide<double[]>(name, ppmf));
            }
            return(oPNC);
        }
    }
}
