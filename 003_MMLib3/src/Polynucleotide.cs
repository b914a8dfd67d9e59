/*
 * Stores a named sequence with optional per-base quality bytes and cuts it by position. Static
 * helpers return new trimmed or sliced arrays and throw on bad bounds. Instance trims apply the
 * same cut to Seq and, when present, Qual, so the two stay position-aligned.
 */
using System;
namespace MMLib3
{
    /// <summary>
    /// Polynucleotides, which are just a set of symbols implied from the 
    /// class NucleotideEncoding, plus an optional Quality Score, which is 
    /// an integer measure of quality. 
    /// </summary>
    public class Polynucleotide<T>
    {
        public T[] Seq;
        /// <summary>
        /// One quality byte per base when set; null means no quality data, and the trim methods
        /// check for that.
        /// </summary>
        public byte[] Qual;
        public string Name;

        public Polynucleotide(string name, int length)
        {
            Name = name;
            Seq = new T[length];
        }
        public Polynucleotide(string name, T[] seq)
        {
            Name = name;
            Seq = seq;
        }
        public Polynucleotide(string name, T[] seq, byte[] qual)
        {
            Name = name;
            Seq = seq;
            Qual = qual;
        }

        /// <summary>
        /// Returns the last length-numberToCut elements as a new array; cutting the whole length
        /// gives an empty array.
        /// </summary>
        public static T[] TrimLeft(T[] seq, int numberToCut)
        {
            if (numberToCut < 0 || numberToCut > seq.Length)
                throw new ArgumentOutOfRangeException();
            int nremain = seq.Length - numberToCut;
            T[] ret = new T[nremain];
            Array.Copy(seq, numberToCut, ret, 0, nremain);
            return ret;
        }
        /// <summary>
        /// Keeps the first length-numberToCut elements as a new array.
        /// </summary>
        public static T[] TrimRight(T[] seq, int numberToCut)
        {
            if (numberToCut > seq.Length || numberToCut < 0)
                throw new ArgumentOutOfRangeException();
            int nremain = seq.Length - numberToCut;
            T[] ret = new T[nremain];
            Array.Copy(seq, ret, nremain);
            return ret;
        }
        /// <summary>
        /// endIndex is inclusive, and endIndex = startIndex-1 gives an empty array; e.g. length 10
        /// with indices 2 and 4 returns elements 2, 3 and 4.
        /// </summary>
        public static T[] Subsequence(T[] seq, int startIndex, int endIndex)
        {
            if (startIndex < 0 || endIndex >= seq.Length || endIndex < (startIndex - 1))
                throw new ArgumentException("Indices are inappropriate for subsequence isolation: " + startIndex + "," + endIndex + "," + seq.Length);
            int nbases = endIndex - startIndex + 1;
            if (nbases == 0)
                return new T[0];
            T[] ret = new T[nbases];
            Array.Copy(seq, startIndex, ret, 0, nbases);
            return ret;
        }
        public void TrimLeft(int numberToCut)
        {
            // Seq is replaced before Qual is cut, so a Qual shorter than numberToCut throws after
            // Seq is already trimmed.
            Seq = TrimLeft(Seq, numberToCut);
            if (Qual != null)
                Qual = Polynucleotide<byte>.TrimLeft(Qual, numberToCut);
        }
        public void TrimRight(int numberToCut)
        {
            Seq = TrimRight(Seq, numberToCut);
            if (Qual != null)
                Qual = Polynucleotide<byte>.TrimRight(Qual, numberToCut);
        }
        public T[] Subsequence(int startIndex, int endIndex)
        {
            // Slices Seq only; quality bytes are not returned.
            return Subsequence(Seq, startIndex, endIndex);
        }
    }
}
