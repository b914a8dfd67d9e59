/*
 * Builds reverse complements for any alphabet by reversing order and applying the alphabet's
 * per-symbol Complement. This works on a symbol array, a single sequence or a whole collection.
 * Sequence and collection names gain a ".C" suffix.
 */
using System;
using System.Linq;
namespace MMLib3
{
    public class Complementer<T>
    {
        NucleotideEncoding<T> encoding;
        public Complementer(NucleotideEncoding<T> _encoding)
        {
            encoding = _encoding;
        }
        public Polynucleotide<T> Complement(Polynucleotide<T> p)
        {
            // Quality bytes are reversed but otherwise kept, so each score stays with its base.
            if (p.Qual != null)
                return new Polynucleotide<T>(p.Name + ".C", Complement(p.Seq), (p.Qual.Reverse()).ToArray());
            else
                return new Polynucleotide<T>(p.Name + ".C", Complement(p.Seq));
        }
        public T[] Complement(T[] seq)
        {
            T[] ret = new T[seq.Length];
            for (int iIndex = 0; iIndex < seq.Length; iIndex++)
                ret[iIndex] = encoding.Complement(seq[seq.Length - 1 - iIndex]);
            return ret;
        }
        public PolynucleotideCollection<T> Complement(PolynucleotideCollection<T> pc)
        {
            PolynucleotideCollection<T> ret = new PolynucleotideCollection<T>();
            ret.Name = pc.Name + ".C";
            foreach (Polynucleotide<T> member in pc)
                ret.AddMember(Complement(member));
            return ret;
        }
    }
}
