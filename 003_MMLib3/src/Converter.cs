/*
 * Converts nucleotide sequences between three forms: characters, byte codes and probability
 * vectors (PMFs). Each form is handled for single positions, arrays, single Polynucleotides and
 * whole collections. Every conversion goes through the per-position methods ToByte, ToChar,
 * GetModalByte and ToPMF. Array versions apply them element by element, Polynucleotide versions
 * keep Name and Qual, and collection versions keep the collection Name and add members in
 * enumeration order. The static constructor builds the character-to-byte table from
 * NucleotideChars.Symbols before first use, so the order of Symbols fixes the byte codes.
 */
using System;
using System.Collections.Generic;
using TBKMath;

namespace MMLib3
{
    // This class handles conversions between different representations of
    // polynucleotides.  There is some overhead involved in calculating the
    // symbols, since they require running each `byte` through a lot of switch
    // statements.
    public static class Converter
    {
        // charToInt  meets 'A' -> 0, 'G' -> 1, 'T' -> 2, 'C' -> 3, '-' -> 4
        // intToChar meets 0 -> 'A', 1 -> 'G', 2 -> 'T', 3 -> 'C', 4 -> '-',

        #region Global Structures

        private static Dictionary<char, int> charToInt = new Dictionary<char, int>()
                                                        { { 'A', 0 }, { 'G', 1 }, {'T', 2}, {'C', 3}, {'-', 4 } };
        private static char[] intToChar = new char[] { 'A', 'G', 'T', 'C', '-' };
        /// <summary>
        /// Inverse of charToByte, indexed by byte code; ToChar reads NucleotideChars.Symbols
        /// directly instead.
        /// </summary>
        private static char[] byteToChar;
        private static Dictionary<char, byte> charToByte;
        private static Dictionary<byte, double> bytes = new Dictionary<byte, double>()
            {
                {0, 0}, {1,0}, {2,0}, {3,0}, {4, 0}
            };//don't strictly need

        /// <summary>
        /// Each symbol's byte code is its position in NucleotideChars.Symbols. A repeated symbol
        /// would make Dictionary.Add throw, and type initialization would fail.
        /// </summary>
        static Converter()
        {
            charToByte = new Dictionary<char, byte>();
            byte code = 0;
            foreach (var symbol in NucleotideChars.Symbols)
            {
                charToByte.Add(symbol, code);
                code++;
            }
            byteToChar = new char[charToByte.Count];
            foreach (var symbol in NucleotideChars.Symbols)
            {
                byteToChar[charToByte[symbol]] = symbol;
            }
        }
        #endregion
        #region Char Conversions
        /// <summary>
        /// Converts a single nucleotide char into its index; returns -1
        /// for any symbol that is not exactly one nucleotide.
        /// </summary>
        /// <param name="c">The input character, which can only
        /// be one of the symbols "AGTC-."</param>
        public static int ToInt(char c)
        {
            // Only symbols of degeneracy one reach the lookup; a symbol that passes this test but
            // is absent from charToInt raises KeyNotFoundException.
            if (NucleotideChars.Degeneracy(c) != 1)
            {
                return -1;
            }
            else return charToInt[c];

        }

        /// <summary>
        /// Looks up the position-based code; an unknown character's KeyNotFoundException is
        /// replaced by an ArgumentException naming the character.
        /// </summary>
        public static byte ToByte(char c)
        {
            try
            {
                return charToByte[c];
            }
            catch
            {
                throw new ArgumentException(c + " is not a valid nucleotide character.");
            }
        }

        //This function takes a PMF of counts and outputs a byte with the most likely value:
        public static byte ToByte(double[] p)
        {
            // Pairs each of the first four probabilities with its bit value (1, 2, 4, 8) and sorts
            // them highest first. List.Sort is not stable, so tied entries may come out in either
            // order. p needs at least five entries, the fifth being the gap weight.
            List<Tuple<byte, double>> order = new List<Tuple<byte, double>>();
            for (byte i = 0; i < 4; i++)
            {
                order.Add(new Tuple<byte, double>((byte)(Math.Pow(2, i)), p[i]));
            }
            order.Sort((x, y) => y.Item2.CompareTo(x.Item2));
            byte output = 0;
            // A gap weight above one half returns 16 before any base is considered.
            if (p[4] > .5)
            {
                return 16;
            }
            // Worked cases: [0.7,0.1,0.1,0.1,0] leads the runner-up by 0.6 and gives 1.
            // [0.45,0.45,0.05,0.05,0] fails that test but passes the next one
            // (0.45+0.45-2*0.05=0.8), giving 1+2=3. [0.3,0.3,0.3,0,0.1] fails both, and its gap
            // weight 0.1 is not above 0.125, so the top three bits give 7.
            if (order[0].Item2 - order[1].Item2 > .5)
            {
                output = order[0].Item1;
            }
            else if (order[0].Item2 + order[1].Item2 - 2 * (order[2].Item2) > .5)
            {
                output = order[0].Item1;
                output += order[1].Item1;
            }
            else if (p[4] > .125)
            {
                // A gap weight between 0.125 and 0.5, with no clear one- or two-base call, gives
                // 15, all four base bits.
                return 15;
            }
            else
            {
                output = (byte)(order[0].Item1 + order[1].Item1 + order[2].Item1);
            }
            return output;
        }
        public static byte GetModalByte(double[] p)
        {
            // Offers each bit value 2^i with probability p[i] for every i below
            // NucleotidePMFs.Dim. It then sums whatever keys remain in Scores after Purge; each
            // key is a distinct power of two, so the sum is the bit mask of the kept positions.
            ScoreManager<byte> sm = new ScoreManager<byte>(0.0, double.MinValue);
            for (int i = 0; i < NucleotidePMFs.Dim; i++)
            {
                sm.Process((byte)Math.Pow(2, i), p[i]);
            }
            sm.Purge();
            byte output = 0;
            foreach (var byt in sm.Scores.Keys)
            {
                output += byt;
            }
            return output;
        }
        public static byte[] ToBytes(char[] chars)
        {
            byte[] output = new byte[chars.Length];
            for (int iChar = 0; iChar < chars.Length; iChar++)
            {
                output[iChar] = Converter.ToByte(chars[iChar]);
            }
            return output;
        }
        public static byte[] ToBytes(double[][] pmfs)
        {
            // Each vector goes separately through ToByte(double[]), so every entry of pmfs needs
            // at least five values.
            byte[] output = new byte[pmfs.Length];
            for (int ipmf = 0; ipmf < pmfs.Length; ipmf++)
            {
                output[ipmf] = Converter.ToByte(pmfs[ipmf]);
            }
            return output;
        }
        public static byte[] GetModalBytes(double[][] pmfs)
        {
            // Same element-by-element mapping as ToBytes, but through GetModalByte, so each vector
            // needs NucleotidePMFs.Dim entries.
            byte[] output = new byte[pmfs.Length];
            for (int ipmf = 0; ipmf < pmfs.Length; ipmf++)
            {
                output[ipmf] = Converter.GetModalByte(pmfs[ipmf]);
            }
            return output;
        }
        public static Polynucleotide<byte> ToPolynucleotideByte(Polynucleotide<char> pc)
        {
            // The new byte Polynucleotide takes the same Name and the same Qual value; only the
            // sequence is converted.
            return new Polynucleotide<byte>(pc.Name, ToBytes(pc.Seq)) { Qual = pc.Qual };
        }
        public static Polynucleotide<byte> ToPolynucleotideByte(Polynucleotide<double[]> pc)
        {
            return new Polynucleotide<byte>(pc.Name, ToBytes(pc.Seq)) { Qual = pc.Qual };
        }
        public static Polynucleotide<byte> GetModalPolynucleotideByte(Polynucleotide<double[]> pc)
        {
            return new Polynucleotide<byte>(pc.Name, GetModalBytes(pc.Seq)) { Qual = pc.Qual };
        }
        public static PolynucleotideCollection<byte> ToPolynucleotideByteCollection(PolynucleotideCollection<char> pcc)
        {
            // Members are added in the order the source collection enumerates them, so member
            // positions match the input.
            PolynucleotideCollection<byte> output = new PolynucleotideCollection<byte>();
            output.Name = pcc.Name;
            foreach (var pc in pcc)
            {
                output.AddMember(ToPolynucleotideByte(pc));
            }
            return output;
        }
        public static PolynucleotideCollection<byte> ToPolynucleotideByteCollection(PolynucleotideCollection<double[]> pdc)
        {
            PolynucleotideCollection<byte> output = new PolynucleotideCollection<byte>();
            output.Name = pdc.Name;
            foreach (var pc in pdc)
            {
                output.AddMember(ToPolynucleotideByte(pc));
            }
            return output;
        }
        public static PolynucleotideCollection<byte> GetModalPolynucleotideByteCollection(PolynucleotideCollection<double[]> pdc)
        {
            PolynucleotideCollection<byte> output = new PolynucleotideCollection<byte>();
            output.Name = pdc.Name;
            foreach (var pc in pdc)
            {
                output.AddMember(GetModalPolynucleotideByte(pc));
            }
            return output;
        }

        #endregion
        #region Byte Conversions
        /// <summary>
        /// Byte codes index NucleotideChars.Symbols directly, the same numbering the static
        /// constructor gave charToByte, so ToChar(ToByte(c)) returns c. A code past the end of
        /// Symbols becomes an ArgumentException.
        /// </summary>
        public static char ToChar(byte b)
        {
            try
            {
                return NucleotideChars.Symbols[b];
            }
            catch
            {
                throw new ArgumentException(b.ToString() + " is not a valid nucleotide byte code.");
            }
        }
        public static char ToChar(double[] p)
        {
            // Feeds the thresholded mask from ToByte(double[]) into ToChar, so the symbol returned
            // is the one stored in Symbols at that mask value.
            return ToChar(ToByte(p));
        }
        public static char GetModalChar(double[] p)
        {
            return ToChar(GetModalByte(p));
        }
        public static char[] ToChars(byte[] bytes)
        {
            char[] output = new char[bytes.Length];
            for (int ibyte = 0; ibyte < bytes.Length; ibyte++)
            {
                output[ibyte] = Converter.ToChar(bytes[ibyte]);
            }
            return output;
        }
        public static char[] ToChars(double[][] pmfs)
        {
            // Runs in two passes: all vectors become bytes first, then all bytes become
            // characters.
            return ToChars(ToBytes(pmfs));
        }
        public static char[] GetModalChars(double[][] pmfs)
        {
            return ToChars(GetModalBytes(pmfs));
        }
        public static Polynucleotide<char> ToPolynucleotideChar(Polynucleotide<byte> pb)
        {
            return new Polynucleotide<char>(pb.Name, ToChars(pb.Seq)) { Qual = pb.Qual };
        }
        public static Polynucleotide<char> ToPolynucleotideChar(Polynucleotide<double[]> pd)
        {
            return new Polynucleotide<char>(pd.Name, ToChars(pd.Seq)) { Qual = pd.Qual };
        }
        public static Polynucleotide<char> GetModalPolynucleotideChar(Polynucleotide<double[]> pd)
        {
            return new Polynucleotide<char>(pd.Name, GetModalChars(pd.Seq)) { Qual = pd.Qual };
        }
        public static PolynucleotideCollection<char> ToPolynucleotideCharCollection(PolynucleotideCollection<byte> pbc)
        {
            PolynucleotideCollection<char> output = new PolynucleotideCollection<char>();
            output.Name = pbc.Name;
            foreach (var pb in pbc)
            {
                output.AddMember(ToPolynucleotideChar(pb));
            }
            return output;
        }
        public static PolynucleotideCollection<char> ToPolynucleotideCharCollection(PolynucleotideCollection<double[]> pdc)
        {
            PolynucleotideCollection<char> output = new PolynucleotideCollection<char>();
            output.Name = pdc.Name;
            foreach (var pd in pdc)
            {
                output.AddMember(ToPolynucleotideChar(pd));
            }
            return output;
        }
        public static PolynucleotideCollection<char> GetModalPolynucleotideCharCollection(PolynucleotideCollection<double[]> pdc)
        {
            PolynucleotideCollection<char> output = new PolynucleotideCollection<char>();
            output.Name = pdc.Name;
            foreach (var pd in pdc)
            {
                output.AddMember(GetModalPolynucleotideChar(pd));
            }
            return output;
        }


        #endregion
        #region Double[] Conversions

        /// <summary>
        /// The inverse to ToByte: convert a byte value back into a double[5]
        /// which represents a PMF describing the state of knowledge about the base.
        /// The bits which are turned on determine the non-zero elements of the PMF.
        /// (eg, 5 -> [.5,0,.5,0,0] and 7 -> [.33,.33,.33,0,0]
        /// </summary>
        /// <param name="b">The nucleotide represented as a byte.</param>
        public static double[] ToPMF(byte b)
        {
            // Codes 0 to 16 are accepted; anything larger is refused before the bits are read.
            if (b > 16)
            {
                throw new ArgumentException(b.ToString() + " is not a valid nucleotide byte code.");
            }
            // Each position i whose ByteBits entry is set gets 1/NucleotideBytes.Degeneracy(b) and
            // the rest get zero. The entries add up to one when the degeneracy equals the number
            // of set bits.
            double[] output = new double[NucleotidePMFs.Dim];
            ByteBits bits = new ByteBits(b);
            for (byte i = 0; i < NucleotidePMFs.Dim; i++)
            {
                output[i] = bits[i] ? (1.0 / NucleotideBytes.Degeneracy(b)) : 0;
            }
            return output;
        }
        public static double[] ToPMF(char c)
        {
            try
            {
                // An unknown character fails inside ToByte(char) with its ArgumentException, which
                // reaches the caller.
                return ToPMF(Converter.ToByte(c));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static double[][] ToPMFs(byte[] bytes)
        {
            double[][] output = new double[bytes.Length][];
            for (int iByte = 0; iByte < bytes.Length; iByte++)
            {
                output[iByte] = Converter.ToPMF(bytes[iByte]);
            }
            return output;
        }
        public static double[][] ToPMFs(char[] chars)
        {
            double[][] output = new double[chars.Length][];
            for (int iChar = 0; iChar < chars.Length; iChar++)
            {
                output[iChar] = Converter.ToPMF(chars[iChar]);
            }
            return output;
        }
        public static Polynucleotide<double[]> ToPolynucleotidePMF(Polynucleotide<char> pc)
        {
            // Keeps Name and Qual; each position becomes its own newly built vector.
            return new Polynucleotide<double[]>(pc.Name, ToPMFs(pc.Seq)) { Qual = pc.Qual };
        }
        public static Polynucleotide<double[]> ToPolynucleotidePMF(Polynucleotide<byte> pb)
        {
            return new Polynucleotide<double[]>(pb.Name, ToPMFs(pb.Seq)) { Qual = pb.Qual };
        }
        public static PolynucleotideCollection<double[]> ToPolynucleotidePMFCollection(PolynucleotideCollection<char> pcc)
        {
            PolynucleotideCollection<double[]> output = new PolynucleotideCollection<double[]>();
            output.Name = pcc.Name;
            foreach (var pc in pcc)
            {
                output.AddMember(ToPolynucleotidePMF(pc));
            }
            return output;
        }
        public static PolynucleotideCollection<double[]> ToPolynucleotidePMFCollection(PolynucleotideCollection<byte> pbc)
        {
            PolynucleotideCollection<double[]> output = new PolynucleotideCollection<double[]>();
            output.Name = pbc.Name;
            foreach (var pb in pbc)
            {
                output.AddMember(ToPolynucleotidePMF(pb));
            }
            return output;
        }
        #endregion
    }
}
