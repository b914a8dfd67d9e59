using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MMLib3
{
    /// <summary>
    /// Provides access to the phylip executables through the dynamic link library.
    /// Not all programs are supported through this library.
    /// </summary>
    public static class PhylipWrapper
    {
        #region External calls

        /// <summary>
        /// Strings go out as ANSI. The native side fills the StringBuilders and is given each
        /// buffer's capacity as its limit.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dnaml.dll", EntryPoint = "run_dnaml",
            CharSet = System.Runtime.InteropServices.CharSet.Ansi,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int run_dnaml(
            string options, string weights, string categories, string input_data,
            System.Text.StringBuilder output_tree, int tree_buf_len,
            System.Text.StringBuilder outfile_content, int content_buf_len);

        #endregion

        #region Wrapper methods

        /// <summary>
        /// Calls the dnaml executable through dnaml.dll and returns the resulting tree structure.
        /// </summary>
        public static string RunDNAML(PolynucleotideCollection<char> pc, int rootID)
        {
            string tree = string.Empty;
            // Must run before WritePhylip, since it renames the members of pc in place to numeric
            // names and the PHYLIP input then carries those. pc keeps the numeric names after this
            // method returns.
            var names = getSafeNames(pc);
            string input_data = Writer.WritePhylip(pc);
            StringBuilder output_tree, outfile_content;

            string options;

            int out_length = 20000;
            output_tree = new StringBuilder(out_length);
            int out_content_length = 60000;
            outfile_content = new StringBuilder(out_content_length); // DNAML yields tabular text, not read here

            // E.g. rootID 3 gives "O=3;".
            options = "O=" + rootID.ToString() + ";";

            var result = run_dnaml(options, string.Empty, string.Empty,
                 input_data, output_tree, output_tree.Capacity, outfile_content, outfile_content.Capacity);

            // Only a return of 0 counts as success; anything else yields an empty string.
            if (result == 0)
            {
                tree = CleanNewick(output_tree.ToString());
                TreeBuilder<int> tb = new TreeBuilder<int>();
                Tree<int> tr = tb.BuildTree(tree, null);
                // Maps numeric names in the tree back to the originals; nodes whose names are not
                // keys keep them.
                RestoreNodeNames(tr, names);
                return tr.GetDescriptor();
            }
            else return string.Empty;
        }

        /// <summary>
        /// Calls the dnaml executable through dnaml.dll and returns the resulting tree structure.
        /// </summary>
        /// <returns>result[0] is the rooted tree; result[1] is the result file.</returns>
        public static string[] RunDNAML(PolynucleotideCollection<char> pc, string options, string categories = null, string weights = null)
        {
            string tree = string.Empty;
            var names = getSafeNames(pc);
            string input_data = Writer.WritePhylip(pc);
            StringBuilder output_tree, outfile_content;

            // If a line of the PHYLIP input starts with "UCA", the number after "O=" becomes that
            // line's 0-based index in input_data. E.g. "O=5;" with UCA on line 3 becomes "O=3;".
            // When UCA is present, a ';' must follow "O=", or Substring throws.
            if (options.Contains("O="))  // Fix node/outgroup
            {
                int start = options.IndexOf("O=");
                int end = options.IndexOf(";", start);
                var data = input_data.Split('\n');
                int id = 0;
                for (; id < data.Length; id++)
                {
                    if (data[id].StartsWith("UCA", StringComparison.Ordinal)) break;
                }
                if (id < data.Length) // UCA is present
                {
                    options = options.Substring(0, start + 2) + id.ToString() + options.Substring(end);
                }
            }

            int out_length = 20000;
            output_tree = new StringBuilder(out_length);
            int out_content_length = 60000;
            outfile_content = new StringBuilder(out_content_length);

            // A null categories or weights goes to the native call as a null reference.
            var result = run_dnaml(options, weights, categories,
                 input_data, output_tree, output_tree.Capacity, outfile_content, outfile_content.Capacity);

            // The outfile text is returned on success and on failure alike.
            if (result == 0)
            {
                tree = CleanNewick(output_tree.ToString());
                TreeBuilder<int> tb = new TreeBuilder<int>();
                Tree<int> tr = tb.BuildTree(tree, null);
                RestoreNodeNames(tr, names);
                return new string[] { tr.GetDescriptor(), outfile_content.ToString() };
            }
            else return new string[] {string.Empty, outfile_content.ToString()}; 
        }

        #endregion

        #region Newick Parsing

        /// <summary>
        /// Phylip outputs have some (annoying) carriage returns and linefeeds intermixed with the actual Newick file.  This
        /// removes them.
        /// </summary>
        public static string CleanNewick(string newick)
        {
            // Only CR and LF are removed; spaces and tabs stay.
            newick = newick.Replace("\r", string.Empty);
            newick = newick.Replace("\n", string.Empty);
            return newick;
        }

        /// <summary>
        /// Takes a newick string returned by DNAML and returns one where the last joined node (including UCA) is rooted (not including UCA)
        /// and UCA is reinserted as a sibling of this node.  Assumes the join is in the descendents of the last node added.  Assumes UCA
        /// is the last node added to the tree.
        /// </summary>
        public static string RerootNewick(string newick)
        {
            // Requires at least one comma, or Substring throws. Every "UCA" substring is removed,
            // even inside other names. The last character is dropped before "UCA;" is appended, so
            // the input must end in ';'.
            int comma = newick.LastIndexOf(',');
            newick = "(" + newick.Substring(0, comma) + ")" + newick.Substring(comma + 1, newick.Length - comma - 1);
            newick = newick.Replace("UCA", string.Empty);
            newick = newick.Substring(0, newick.Length - 1) + "UCA;";
            return newick;
        }

        #endregion

        #region Name Management

        /// <summary>
        /// Safenames are used in Phylip containing only ascii text (word characters), are restricted to 10 chars, and are unique to the ortholog.
        /// Rename the polynucleotides in the collection to safenames and return a dictionary of corresponding safenames to actual names.
        /// </summary>
        private static Dictionary<string, string> getSafeNames(PolynucleotideCollection<char> pc)
        {
            Dictionary<string, string> safeNames = new Dictionary<string, string>(); // key is the safename
            Dictionary<string, string> renamer = new Dictionary<string, string>();
            int i = 0;
            foreach (Polynucleotide<char> p in pc)
            {
                // Collection names are unique, so "UCA" is added at most once and keeps its name.
                // Every other member gets the next number from 0, in enumeration order.
                if (p.Name == "UCA")
                {
                    safeNames.Add("UCA", "UCA");
                }
                else
                {
                    safeNames.Add(i.ToString(), p.Name);
                    renamer.Add(p.Name, i.ToString());
                    i++;
                }
            }
            // Renames are collected and applied after the loop, since renaming during enumeration
            // would invalidate the dictionary enumerator.
            pc.Rename(renamer);
            return safeNames;
        }
        private static void RestoreNodeNames(Tree<int> tree, Dictionary<string, string> idkey)
        {
            // Recursion depth equals tree depth.
            if (idkey.ContainsKey(tree.Name)) tree.Name = idkey[tree.Name];
            foreach (Tree<int> child in tree.Children)
            {
                RestoreNodeNames(child, idkey);
            }
        }

        #endregion
    }
}
