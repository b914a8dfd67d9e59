/*
 * Translates nucleotide strings into one-letter amino acid strings, reading codon by codon from
 * the first base through a fixed codon table. A second table maps each amino acid letter to a
 * three-character codon pattern.
 */
using System.Collections.Generic;
using System.Text;

namespace MMLib3
{
    public static class Translator
    {
        /// <summary>
        /// Holds all 64 uppercase DNA codons of the standard genetic code, with the three stop
        /// codons given as '*'. Lookups are case-sensitive, so lowercase codons or codons
        /// containing U are not keys.
        /// </summary>
        public static Dictionary<string, char> CodonTable;

        /// <summary>
        /// Has 20 entries, one per amino acid letter, and none for '*'. Translate reads only
        /// CodonTable, never this table.
        /// </summary>
        public static Dictionary<char, string> ReverseCodonTable;

        /// <summary>
        /// The static constructor fills both tables once, before the first access to any Translator
        /// member.
        /// </summary>
        static Translator()
        {
            initializeTranslators();
        }
        private static void initializeTranslators()
        {
            // Dictionary.Add throws on a repeated key, so a duplicated codon here would fail
            // during type initialization.
            CodonTable = new Dictionary<string, char>();
            CodonTable.Add("AAA", 'K');
            CodonTable.Add("AAC", 'N');
            CodonTable.Add("AAG", 'K');
            CodonTable.Add("AAT", 'N');
            CodonTable.Add("ACA", 'T');
            CodonTable.Add("ACC", 'T');
            CodonTable.Add("ACG", 'T');
            CodonTable.Add("ACT", 'T');
            CodonTable.Add("AGA", 'R');
            CodonTable.Add("AGC", 'S');
            CodonTable.Add("AGG", 'R');
            CodonTable.Add("AGT", 'S');
            CodonTable.Add("ATA", 'I');
            CodonTable.Add("ATC", 'I');
            CodonTable.Add("ATG", 'M');
            CodonTable.Add("ATT", 'I');
            CodonTable.Add("CAA", 'Q');
            CodonTable.Add("CAC", 'H');
            CodonTable.Add("CAG", 'Q');
            CodonTable.Add("CAT", 'H');
            CodonTable.Add("CCA", 'P');
            CodonTable.Add("CCC", 'P');
            CodonTable.Add("CCG", 'P');
            CodonTable.Add("CCT", 'P');
            CodonTable.Add("CGA", 'R');
            CodonTable.Add("CGC", 'R');
            CodonTable.Add("CGG", 'R');
            CodonTable.Add("CGT", 'R');
            CodonTable.Add("CTA", 'L');
            CodonTable.Add("CTC", 'L');
            CodonTable.Add("CTG", 'L');
            CodonTable.Add("CTT", 'L');
            CodonTable.Add("GAA", 'E');
            CodonTable.Add("GAC", 'D');
            CodonTable.Add("GAG", 'E');
            CodonTable.Add("GAT", 'D');
            CodonTable.Add("GCA", 'A');
            CodonTable.Add("GCC", 'A');
            CodonTable.Add("GCG", 'A');
            CodonTable.Add("GCT", 'A');
            CodonTable.Add("GGA", 'G');
            CodonTable.Add("GGC", 'G');
            CodonTable.Add("GGG", 'G');
            CodonTable.Add("GGT", 'G');
            CodonTable.Add("GTA", 'V');
            CodonTable.Add("GTC", 'V');
            CodonTable.Add("GTG", 'V');
            CodonTable.Add("GTT", 'V');
            CodonTable.Add("TAA", '*');
            CodonTable.Add("TAC", 'Y');
            CodonTable.Add("TAG", '*');
            CodonTable.Add("TAT", 'Y');
            CodonTable.Add("TCA", 'S');
            CodonTable.Add("TCC", 'S');
            CodonTable.Add("TCG", 'S');
            CodonTable.Add("TCT", 'S');
            CodonTable.Add("TGA", '*');
            CodonTable.Add("TGC", 'C');
            CodonTable.Add("TGG", 'W');
            CodonTable.Add("TGT", 'C');
            CodonTable.Add("TTA", 'L');
            CodonTable.Add("TTC", 'F');
            CodonTable.Add("TTG", 'L');
            CodonTable.Add("TTT", 'F');

            ReverseCodonTable = new Dictionary<char, string>();
            ReverseCodonTable.Add('F', "TTY");
            ReverseCodonTable.Add('L', "1T2");
            ReverseCodonTable.Add('I', "ATH");
            ReverseCodonTable.Add('M', "ATG");
            ReverseCodonTable.Add('V', "GTN");
            ReverseCodonTable.Add('S', "567");
            ReverseCodonTable.Add('P', "CCN");
            ReverseCodonTable.Add('T', "ACN");
            ReverseCodonTable.Add('A', "GCN");
            ReverseCodonTable.Add('Y', "TAY");
            ReverseCodonTable.Add('H', "CAY");
            ReverseCodonTable.Add('Q', "CAR");
            ReverseCodonTable.Add('N', "AAY");
            ReverseCodonTable.Add('K', "AAR");
            ReverseCodonTable.Add('D', "GAY");
            ReverseCodonTable.Add('E', "GAR");
            ReverseCodonTable.Add('C', "TGY");
            ReverseCodonTable.Add('W', "TGG");
            ReverseCodonTable.Add('R', "3G4");
            ReverseCodonTable.Add('G', "GGN");
        }


        private static char translate(string s)
        {
            // A triplet that is not a key, such as one containing N, a gap or lowercase letters,
            // becomes 'X' instead of throwing.
            if (CodonTable.ContainsKey(s))
            {
                return CodonTable[s];
            }
            return ('X');
        }

        /// <summary>
        /// Returns a string translated from a valid coding nucleotide string.
        /// </summary>
        /// <param name="s">Valid coding nucleotide string.</param>
        public static string Translate(string s)
        {
            StringBuilder sb = new StringBuilder();
            // Stepping by three while i < Length - 2 keeps only whole codons. For "ATGAAAC" (7
            // bases), i takes the values 0 and 3, giving "MK", and the trailing C is dropped. A
            // string shorter than three bases gives an empty result.
            for (int i = 0; i < s.Length - 2; i += 3)
            {
                sb.Append(translate(s.Substring(i, 3)));
            }
            return sb.ToString();
        }
    }
}
