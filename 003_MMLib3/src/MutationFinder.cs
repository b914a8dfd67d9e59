/*
 * Finds substitutions, insertions and deletions between two aligned byte sequences and records
 * each one as a Mutation with a tab-separated text form. The pair overload walks alignment
 * columns, where Index[i] holds each sequence's position or a negative value, and treats gap bytes
 * like missing positions. The tree overload runs it on every non-root node against its parent,
 * using an identity alignment. Summarize then adds the totals into the MutationList.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MMLib3
{
    public class Mutation
    {
        public MutationType Type;
        public int Position;
        public string Detail;

        /// <summary>
        /// Writes only Type, Position and Detail. FromString expects a read ID in front of these,
        /// as both forms of MutationList.ToString write.
        /// </summary>
        public static string ToString(Mutation mutation, char delimiter = '\t')
        {
            return mutation.Type.ToString("g") + delimiter + mutation.Position.ToString("g") + delimiter + mutation.Detail;
        }

        /// <summary>
        /// Fields are read ID, type, position and then detail. For example, "r1\tDeletion\t10\t3"
        /// gives ("r1", Deletion at 10, "3"). Fewer than four fields throws.
        /// </summary>
        public static Tuple<string, Mutation> FromString(string mutationString, char delimiter = '\t')
        {
            Mutation m = new Mutation();

            string[] fields = mutationString.Split(delimiter);
            // Parses the type name that ToString writes with the "g" format.
            m.Type = (MutationType)Enum.Parse(typeof(MutationType), fields[1]);
            m.Position = int.Parse(fields[2]);

            StringBuilder sb = new StringBuilder(fields[3]);
            // Details can hold several tab-separated parts, so every field after the third is
            // joined back with the delimiter.
            for (int i = 4; i < fields.Length; i++) { sb.Append(delimiter + fields[i]); }
            m.Detail = sb.ToString();

            return new Tuple<string, Mutation>(fields[0], m);
        }

        public override string ToString()
        {
            return ToString(this);
        }
    }

    public static class MutationFinder
    {
        /// <summary>
        /// Byte that marks an alignment gap in either sequence.
        /// </summary>
        private const byte GapByte = 16;

        /// <summary>
        /// Returns a list of all mutations of type enum MutationType within the polynucleotide pair.
        /// </summary>
        public static MutationList GetMutations(PolynucleotidePair<byte, byte> pair, int readingFrame = 0, int lowerLimit = 0, int upperLimitSetBack = 0)
        {
            MutationList ml = new MutationList();
            ml.Mutations = new List<Mutation>();

            bool inDel = false;
            bool inIns = false;
            string ins = string.Empty;

            // The upper bound excludes upperLimitSetBack columns from the end. TotalBases is set
            // to that bound, which includes any columns before lowerLimit.
            int upperLimit = pair.Index.Length - upperLimitSetBack;
            ml.TotalBases = upperLimit;

            for (int i = lowerLimit; i < upperLimit; i++)
            {
                // This branch runs only when both sides have a real, non-gap base in this column.
                if (pair.Index[i][0] > -1 &&
                    pair.PolyNuc0.Seq[pair.Index[i][0]] != GapByte &&
                    pair.Index[i][1] > -1 &&
                    pair.PolyNuc1.Seq[pair.Index[i][1]] != GapByte)
                {
                    if (!NucleotideBytes.AreConsistent(pair.PolyNuc0.Seq[pair.Index[i][0]], pair.PolyNuc1.Seq[pair.Index[i][1]]))
                    {
                        // The codon is found from PolyNuc0's position. For example, position 7 in
                        // frame 1 gives floor(6/3) = 2, so aaIndex is 2 and nucIndex is 7.
                        // Position 0 in frame 2 floors to -1, so nucIndex is -1.
                        int aaIndex = (int)Math.Floor((pair.Index[i][0] - readingFrame) / 3.0);
                        int nucIndex = (int)(3.0 * Math.Floor((pair.Index[i][0] - readingFrame) / 3.0) + readingFrame);

                        string mut, def;
                        // The codon needs all three bases inside the sequence; otherwise its amino
                        // acid is written as "X".
                        if (nucIndex + 2 < pair.PolyNuc0.Seq.Length && nucIndex > -1)
                        {
                            def = mut = new string(Converter.ToChars(pair.PolyNuc0.Subsequence(nucIndex, nucIndex + 2)));
                            def = Translator.Translate(def);
                        }
                        else { def = "X"; }

                        // The same nucIndex, which comes from PolyNuc0's coordinates, is used to
                        // cut PolyNuc1's codon.
                        if (nucIndex + 2 < pair.PolyNuc1.Seq.Length && nucIndex > -1)
                        {
                            mut = new string(Converter.ToChars(pair.PolyNuc1.Subsequence(nucIndex, nucIndex + 2)));
                            mut = Translator.Translate(mut);
                        }
                        else { mut = "X"; }


                        // Position is in PolyNuc1's coordinates. Detail has five parts: PolyNuc1
                        // base, PolyNuc0 base, amino-acid index, PolyNuc1 amino acid and PolyNuc0
                        // amino acid.
                        ml.Mutations.Add(new Mutation()
                        {
                            Type = MutationType.Substitution,
                            Position = pair.Index[i][1],
                            Detail = Converter.ToChar(pair.PolyNuc1.Seq[pair.Index[i][1]]) + "\t" +
                                     Converter.ToChar(pair.PolyNuc0.Seq[pair.Index[i][0]]) + "\t" +
                                     aaIndex + "\t" +
                                     mut + "\t" + 
                                     def
                        });
                    }
                }
                else
                {
                    // A deletion starts where PolyNuc0 has no base but PolyNuc1 does, and an
                    // insertion starts in the opposite case. A column where both sides lack a base
                    // sets neither flag, so the scan records nothing and i moves on by one.
                    if ((pair.Index[i][0] < 0 || pair.PolyNuc0.Seq[pair.Index[i][0]] == GapByte) && (pair.Index[i][1] > -1 && pair.PolyNuc1.Seq[pair.Index[i][1]] != GapByte))
                    {
                        inDel = true;
                    }
                    else if ((pair.Index[i][0] > -1 && pair.PolyNuc0.Seq[pair.Index[i][0]] != GapByte) && (pair.Index[i][1] < 0 || pair.PolyNuc1.Seq[pair.Index[i][1]] == GapByte))
                    {
                        inIns = true;
                        ins = Converter.ToChar(pair.PolyNuc0.Seq[pair.Index[i][0]]).ToString();
                    }

                    // Scans forward until the run ends, at the last column at the latest, leaving j
                    // as the run length. Insertion and deletion positions are alignment columns
                    // (i), not sequence coordinates.
                    for (int j = 1; i + j <= pair.Index.Length; j++)
                    {
                        if (inDel)
                        {
                            // The end check comes first so that Index[i + j] is never read past
                            // the last column. For example, a deletion over columns 10 to 12
                            // followed by a PolyNuc0 base at 13 ends with j = 3 and records
                            // Deletion at 10 with detail "3".
                            if (i + j == pair.Index.Length || (pair.Index[i + j][0] > -1 && pair.PolyNuc0.Seq[pair.Index[i + j][0]] != GapByte) ||
                                pair.Index[i + j][1] < 0 || pair.PolyNuc1.Seq[pair.Index[i + j][1]] == GapByte)
                            {
                                inDel = false;
                                ml.Mutations.Add(new Mutation()
                                {
                                    Type = MutationType.Deletion,
                                    Position = i,
                                    Detail = j.ToString()
                                });
                                // Together with the loop's own i++, this resumes at the first
                                // column after the run.
                                i += j - 1;
                                break;
                            }
                        }
                        else if (inIns)
                        {
                            // The insertion grows while PolyNuc1 lacks a base and PolyNuc0 has
                            // one, appending PolyNuc0's bases. Detail is "length\tbases", for
                            // example "2\tAC".
                            if (i + j < pair.Index.Length && (pair.Index[i + j][1] < 0 || pair.PolyNuc1.Seq[pair.Index[i + j][1]] == GapByte) &&
                                pair.Index[i + j][0] > -1 && pair.PolyNuc0.Seq[pair.Index[i + j][0]] != GapByte)
                            {
                                ins = ins + Converter.ToChar(pair.PolyNuc0.Seq[pair.Index[i + j][0]]);
                            }
                            else
                            {
                                // Escape, save Insertion
                                inIns = false;
                                ml.Mutations.Add(new Mutation()
                                {
                                    Type = MutationType.Insertion,
                                    Position = i,
                                    Detail = ins.Length + "\t" + ins
                                });
                                i += j - 1;
                                break;
                            }
                        }
                    }
                }
            }
            // Summarize adds to the existing totals without resetting them, so running it again on
            // the same list doubles them.
            Summarize(ml);
            return ml;
        }

        /// <summary>
        /// Adds to the dictionary the mutation lists defined by descent from the root.
        /// </summary>
        public static void GetMutations(Tree<Polynucleotide<byte>> tree, Dictionary<string, MutationList> mutations)
        {
            // Children are handled before their parent. The root has no parent, so it gets no
            // entry.
            foreach (Tree<Polynucleotide<byte>> child in tree.Children)
            { GetMutations(child, mutations); }

            if (tree.Parent != null)
            {
                PolynucleotidePair<byte, byte> pair = new PolynucleotidePair<byte, byte>(tree.Contents, tree.Parent.Contents);
                if (tree.Contents.Seq.Length != tree.Parent.Contents.Seq.Length) 
                { 
                    throw new Exception("Sequences must be the same length"); 
                }

                int length = tree.Contents.Seq.Length;
                // The sequences have equal lengths, so the alignment is the identity: column i is
                // position i in both.
                pair.Index = new int[tree.Contents.Seq.Length][];
                for (int i = 0; i < length; i++)
                { pair.Index[i] = new int[] { i, i }; }

                MutationList ml = GetMutations(pair, lowerLimit: 0, upperLimitSetBack: 0);
                // The results are keyed by node name, so a repeated name makes Dictionary.Add
                // throw.
                mutations.Add(tree.Contents.Name, ml);
            }
        }

        public static void Summarize(MutationList ml)
        {
            foreach (Mutation m in ml.Mutations)
            {
                switch (m.Type)
                {
                    case MutationType.Substitution:
                        ml.TotalSubstitutions++;
                        break;
                    case MutationType.Insertion:
                        // The first tab-separated part of an insertion's detail is its length; a
                        // deletion's whole detail is its length.
                        ml.NucleotidesInserted += int.Parse(m.Detail.Split('\t')[0]);
                        break;
                    case MutationType.Deletion:
                        ml.NucleotidesDeleted += int.Parse(m.Detail);
                        break;
                }
            }
        }

        public static void CountTransitionsAndTransversion(MutationList ml)
        {
            foreach (Mutation m in ml.Mutations)
            {
                if (m.Type == MutationType.Substitution)
                {
                    // Following GetMutations' layout, detail[0] is the PolyNuc1 base and detail[1]
                    // is the PolyNuc0 base.
                    string[] detail = m.Detail.Split('\t');
                    char from = detail[0][0];
                    char to = detail[1][0];
                }
            }
        }
    }
}
