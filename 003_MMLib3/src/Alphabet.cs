/*
 * Defines four nucleotide alphabets behind one abstract interface for validity, complement and gap
 * tests: integers 0 to 4, ambiguity characters, 17 byte codes and five-entry probability vectors.
 * In the byte alphabet each code from 0 to 15 is a bitmask over the four pure bases, and 16 is the
 * gap. Consistency and overlap therefore reduce to a bitwise AND. ByteBits counts the set bits
 * that feed the precomputed inner-product table. In the integer and probability-vector alphabets,
 * base k complements to base (k+2) mod 4, and the fifth slot, the gap, maps to itself.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace MMLib3
{

    /// <summary>
    /// Wraps one byte so its bits can be read, set and counted by position, from 0 (lowest) to 7.
    /// </summary>
    public struct ByteBits
    {
        byte bits;

        public ByteBits(byte byteValue)
        {
            bits = byteValue;
        }

        public bool this[byte index]
        {
            // Tests the bit with the mask 1 << index; for bits 0b1010 and index 3 the mask is 8,
            // so the result is true.
            get { return !((bits & (1 << index)) == 0); }
            set
            {
                // Setting ORs the mask in; clearing ANDs with its inverse, so the other seven bits
                // stay unchanged.
                if (value)
                    bits |= (byte)(1 << index);
                else
                    bits &= (byte)~(1 << index);
            }
        }

        /// <summary>
        /// Counts set bits by testing all eight positions, e.g. 13 (binary 1101) gives 3;
        /// NucleotideBytes applies it to the AND of two codes.
        /// </summary>
        public int NSet()
        {
            int ret = 0;
            for (byte iIndex = 0; iIndex < 8; iIndex++)
                if (this[iIndex])
                    ret++;
            return ret;
        }
    }
    /// <summary>
    /// Contract each alphabet implements for its symbol type T; the protected constructor means
    /// only subclasses create instances.
    /// </summary>
    public abstract class NucleotideEncoding<T>
    {
        public static double LogPi = -1.38629436;
        public abstract bool IsValid(T n);
        public abstract T Complement(T n);
        public abstract bool IsGap(T n);
        protected NucleotideEncoding() { }
    }
    /// <summary>
    /// Integer alphabet: 0 to 3 are pure bases, 4 is the gap, and any other value is invalid.
    /// </summary>
    public class PureNucleotides : NucleotideEncoding<int>
    {
        /// <summary>
        /// Complement of k is (k+2) mod 4, e.g. 1 gives 3; the gap 4 stays 4.
        /// </summary>
        static int[] complement = new int[] { 2, 3, 0, 1, 4 };
        /// <summary>
        /// Pairs 0 with 1 and 2 with 3, i.e. flips the lowest bit; the gap is unchanged.
        /// </summary>
        static int[] transition = new int[] { 1, 0, 3, 2, 4 };
        /// <summary>
        /// Maps k to 3-k, the partner that is neither the transition nor the complement, e.g. 0
        /// goes to 3 while its transition is 1 and its complement is 2.
        /// </summary>
        static int[] transversionNotComplement = new int[] { 3, 2, 1, 0, 4 };

        override public int Complement(int n)
        {
            // Out-of-range input returns -1 rather than throwing; Transition and
            // TransversionNotComplement do the same.
            if (n < 0 || n > 4)
                return -1;
            return complement[n];
        }
        override public bool IsGap(int n)
        {
            return n == 4;
        }
        override public bool IsValid(int n)
        {
            return n > -1 && n < 5;
        }
        public static int Transition(int n)
        {
            if (n < 0 || n > 4)
                return -1;
            return transition[n];
        }
        public static int TransversionNotComplement(int n)
        {
            if (n < 0 || n > 4)
                return -1;
            return transversionNotComplement[n];
        }
    }
    /// <summary>
    /// Character alphabet over 17 symbols: blank, pure and ambiguity letters, N and the gap '-'.
    /// Lookups go through dictionaries built once in the static constructor.
    /// </summary>
    public class NucleotideChars : NucleotideEncoding<char>
    {

        static char[] symbols;
        static char[] symbolComplements;
        static Dictionary<char, char> complement;
        static Dictionary<char, int> degeneracy;
        static double[][] channelFlux;
        /// <summary>
        /// symbols and symbolComplements are parallel arrays: the character at position k
        /// complements to the one at the same position, e.g. 'R' to 'Y'. DegeneracyArray is
        /// parallel too, and its values equal the number of set bits in k, with 1 for '-'. So 'A'
        /// is 1, 'N' is 4 and blank is 0. A duplicated character would make Dictionary.Add throw.
        /// </summary>
        static NucleotideChars()
        {
            symbols = new char[] { ' ', 'A', 'G', 'R', 'T', 'W', 'K', 'D', 'C', 'M', 'S', 'V', 'Y', 'H', 'B', 'N', '-' };
            symbolComplements = new char[] { ' ', 'T', 'C', 'Y', 'A', 'W', 'M', 'H', 'G', 'K', 'S', 'B', 'R', 'D', 'V', 'N', '-' };
            complement = new Dictionary<char, char>();
            int j = 0;
            for (; j < symbols.Length; j++)
                complement.Add(symbols[j], symbolComplements[j]);
            degeneracy = new Dictionary<char, int>();
            int[] DegeneracyArray = new int[] { 0, 1, 1, 2, 1, 2, 2, 3, 1, 2, 2, 3, 2, 3, 3, 4, 1 };
            for (int i = 0; i < symbols.Length; i++)
                degeneracy.Add(symbols[i], DegeneracyArray[i]);
        }
        /// <summary>
        /// Returns the internal array itself, so a caller writing into it changes what IsValid
        /// accepts.
        /// </summary>
        public static char[] Symbols { get { return symbols; } }
        #region implemented abstract members of NucleotideEncoding
        override public bool IsValid(char n)
        {
            // Linear search over the 17 symbols; lowercase letters are not in the table and count
            // as invalid.
            return symbols.Contains(n);
        }
        override public char Complement(char n)
        {
            // Unknown characters complement to blank rather than throwing.
            if (complement.ContainsKey(n))
                return complement[n];
            else
                return ' ';
        }
        public static int Degeneracy(char n)
        {
            // Unknown characters get degeneracy 0, the same as blank.
            if (degeneracy.ContainsKey(n))
                return degeneracy[n];
            else
                return 0;
        }
        override public bool IsGap(char n)
        {
            return n == '-';
        }
        #endregion
        public static bool AreConsistent(char n1, char n2)
        {
            // Converts each character to its bitmask code with Converter.ToByte; two symbols are
            // consistent when their codes share a bit.
            return (Converter.ToByte(n1) & Converter.ToByte(n2)) > 0;
        }
    }
    /// <summary>
    /// Byte alphabet: codes 0 to 15 are bitmasks over the bases 1, 2, 4 and 8 (see ToPureState),
    /// and 16 is the gap. Values of 17 or more are invalid.
    /// </summary>
    public class NucleotideBytes : NucleotideEncoding<byte>
    {
        public const int NSymbols = 17;

        /// <summary>
        /// Swaps bit 0 with bit 2 and bit 1 with bit 3, e.g. 1 becomes 4, 3 becomes 12 and 5 stays
        /// 5; the gap 16 maps to itself.
        /// </summary>
        static byte[] complement = new byte[] {0, 4,8, 12,
            1, 5, 9, 13,
            2, 6, 10, 14,
            3, 7, 11, 15,
            16 };
        /// <summary>
        /// Number of set bits in each code from 0 to 15, and 1 for the gap 16.
        /// </summary>
        static int[] degeneracy = new int[] { 0, 1, 1, 2,
            1,2,2,3,
            1,2,2,3,
            2,3,3,4,
            1};
        static double[,] innerProduct;
        static double[,][] channelFluxes;

        static NucleotideBytes()
        {
            computeInnerProducts();
        }

        static void computeInnerProducts()
        {
            innerProduct = new double[NSymbols, NSymbols];
            for (int iIndex = 0; iIndex < NSymbols; iIndex++)
                for (int iIndex2 = 0; iIndex2 < NSymbols; iIndex2++)
                {
                    ByteBits sharedBits = new ByteBits((byte)(iIndex & iIndex2));
                    // Shared bits divided by the product of both degeneracies. For example, with 3
                    // and 1, the AND is 1, which has one bit, and the degeneracies are 2 and 1,
                    // giving 0.5. For 16 and 16 the AND keeps bit 4, giving 1. Any entry involving
                    // code 0 is 0/0, which is NaN.
                    innerProduct[iIndex, iIndex2] = sharedBits.NSet() / ((double)degeneracy[iIndex] * (double)degeneracy[iIndex2]);
                }
        }

        void buildChannelFlux()
        {

        }
        override public bool IsValid(byte n)
        {
            // Only the range is checked, since every byte below 17 is a defined code.
            return n < NSymbols;
        }
        override public byte Complement(byte n)
        {
            // Invalid codes complement to 0.
            if (IsValid(n))
                return complement[n];
            else
                return 0;
        }
        public static int Degeneracy(byte n)
        {
            // Codes of 17 or more report degeneracy 0.
            if (n < NSymbols)
                return degeneracy[n];
            else
                return 0;
        }
        override public bool IsGap(byte n)
        {
            return n == 16;
        }
        public static bool AreConsistent(byte n1, byte n2)
        {
            // True when the codes have a base bit in common; the gap 16 shares no bit with 0 to
            // 15, so it is consistent only with itself.
            return (n1 & n2) > 0;
        }

        public static double InnerProduct(byte n1, byte n2)
        {
            // Out-of-range codes give NaN instead of throwing.
            if (n1 >= NSymbols || n2 >= NSymbols)
                return double.NaN;
            return innerProduct[n1, n2];
        }

        public static bool RepresentsPureState(byte n)
        {
            // The gap 16 also has degeneracy 1, so it counts as pure here, while ToPureState maps
            // it to -1.
            return Degeneracy(n) == 1;
        }
        public static int ToPureState(byte n)
        {
            // Maps each single-bit code to its base index 0 to 3 in bit order; every other code
            // returns -1.
            switch (n)
            {
                case 1:
                    return 0;
                case 2:
                    return 1;
                case 4:
                    return 2;
                case 8:
                    return 3;
                default:
                    return -1;
            }
        }
    }
    /// <summary>
    /// Probability-vector alphabet: each symbol is a length-5 array, with entries 0 to 3 for the
    /// pure bases and entry 4 for the gap.
    /// </summary>
    public class NucleotidePMFs : NucleotideEncoding<double[]>
    {
        public static int Dim = 5;

        public NucleotidePMFs() { }

        public override bool IsValid(double[] n)
        {
            // Rejects a wrong length, any negative entry, or a total further than 1e-9 from 1; a
            // null array throws.
            if (n.Length != Dim)
                return false;
            for (int iIndex = 0; iIndex < Dim; iIndex++)
                if (n[iIndex] < 0)
                    return false;
            // The sum must equal 1 up to rounding error.
            if (Math.Abs(n.Sum() - 1) > 1e-9)
                return false;
            return true;
        }

        public override double[] Complement(double[] n)
        {
            double[] ret = new double[Dim];
            for (int iIndex = 0; iIndex < Dim; iIndex++)
                ret[iIndex] = iIndex < Dim - 1 ? n[(iIndex + 2) % 4] : n[iIndex];
            return ret;
        }

        public override bool IsGap(double[] n)
        {
            // Only an exact 1 in the gap slot counts as a gap; 0.999 does not.
            return n[Dim - 1] == 1;
        }
    }
}
