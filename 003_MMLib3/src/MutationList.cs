using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MMLib3
{
    public class MutationList
    {
        public List<Mutation> Mutations;
        public int TotalBases;
        public int TotalSubstitutions;
        public int NucleotidesDeleted;
        public int NucleotidesInserted;
        /// <summary>
        /// Column names for the dictionary form, where each row starts with a read ID.
        /// </summary>
        public static string Header = "ReadID\tType\tPosition\tDetail.1\tDetail.2";

        public MutationList()
        {
            this.Mutations = new List<Mutation>();
        }

        public static string ToString(MutationList mutationList, char delimiter = '\t')
        {
            StringBuilder sb = new StringBuilder(Header + "\n");
            foreach (Mutation m in mutationList.Mutations)
            {
                // A single list has no read ID, so the ReadID column is left empty.
                sb.Append(delimiter + Mutation.ToString(m, delimiter) + "\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rows are written one list at a time, in the dictionary's enumeration order, each
        /// prefixed with its key.
        /// </summary>
        public static string ToString(Dictionary<string, MutationList> mutationDict, char delimiter = '\t')
        {
            StringBuilder sb = new StringBuilder(Header + "\n");
            foreach (KeyValuePair<string, MutationList> kvp in mutationDict)
            {
                foreach (Mutation m in kvp.Value.Mutations)
                {
                    sb.Append(kvp.Key + "\t" + Mutation.ToString(m, delimiter) + "\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each row must start with a read ID column, empty in the single-list form, because
        /// Mutation.FromString reads one; the ID is discarded here. Only Mutations is filled, and
        /// the totals stay zero until Summarize is called.
        /// </summary>
        public static MutationList FromString(string mutationListString)
        {
            MutationList dest = new MutationList();
            string[] rows = mutationListString.Split('\n');
            Tuple<string, Mutation> mutation;
            foreach (string row in rows)
            {
                // Blank rows and header rows are skipped. Other rows are trimmed of trailing
                // whitespace before parsing, which keeps an empty read ID in front.
                if (row.Trim() == MutationList.Header || row.Trim().Length == 0) { continue; }
                mutation = Mutation.FromString(row.TrimEnd());
                dest.Mutations.Add(mutation.Item2);
            }
            return dest;
        }

        /// <summary>
        /// Rows are grouped into one list per read ID, keeping file order within each list.
        /// </summary>
        public static Dictionary<string, MutationList> FromStringToDictionary(string mutationDictionaryString)
        {
            Dictionary<string, MutationList> dest = new Dictionary<string, MutationList>();
            string[] rows = mutationDictionaryString.Split('\n');
            Tuple<string, Mutation> mutation;
            foreach (string row in rows)
            {
                if (row.Trim() == MutationList.Header || row.Trim().Length == 0) { continue; }
                mutation = Mutation.FromString(row.Trim());

                if (dest.ContainsKey(mutation.Item1) == false)
                {
                    dest.Add(mutation.Item1, new MutationList());
                }
                dest[mutation.Item1].Mutations.Add(mutation.Item2);
            }
            return dest;
        }
    }
}
