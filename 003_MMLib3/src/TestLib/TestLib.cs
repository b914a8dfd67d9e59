/*
 * Defines small nested test types: a generic Nucleotide holder that records its type argument, and
 * a Comparer hierarchy. ComparerManager picks an integer or string comparer by constructor
 * overload and forwards SameHere calls to it.
 */
using System;
using System.Collections.Generic;
using MMLib3;

namespace TestLib
{
    class TestLib
    {
        public class Nucleotide<T>
        {
            public CodingScheme CodingScheme;
            Complementer<T> complementer;
            Type basicType;

            public Nucleotide()
            {
                basicType = typeof(T);
            }
        }

        public abstract class Comparer
        {
            public abstract bool SameHere(int i);

        }

        public class IntComparer : Comparer
        {
            int Exemplar;

            public IntComparer(int exemplar)
            {
                this.Exemplar = exemplar;
            }

            /// <summary>
            /// True only when i equals the stored exemplar.
            /// </summary>
            public override bool SameHere(int i)
            {
                return (i == this.Exemplar);
            }
        }

        public class StringComparer : Comparer
        {
            private string Exemplar;

            public StringComparer(string exemplar)
            {
                this.Exemplar = exemplar;
            }

            /// <summary>
            /// True when the exemplar's character at index i is lowercase 'a'; an index outside the
            /// string throws.
            /// </summary>
            public override bool SameHere(int i)
            {
                return (this.Exemplar[i] == 'a');
            }
        }

        public class ComparerManager
        {
            Comparer comparer;

            public ComparerManager(int exemplar)
            {
                this.comparer = new IntComparer(exemplar);
            }

            public ComparerManager(string exemplar)
            {
                this.comparer = new StringComparer(exemplar);
            }

            public bool SameHere(int i)
            {
                return this.comparer.SameHere(i);

            }
        }
    }
}
