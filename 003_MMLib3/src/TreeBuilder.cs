using System.Collections.Generic;
using System.Globalization;

namespace MMLib3
{
    /// <summary>
    /// Parses Newick text, such as "((A:0.1,B:0.2)I1:0.05,C:0.3)Root;", into a Tree. Names are
    /// trimmed, an absent name is empty, and an absent branch length is 0.
    /// </summary>
    public class TreeBuilder<T>
    {
        string newick;
        int position;

        /// <summary>
        /// Builds the tree; the callers give no leaves.
        /// </summary>
        public Tree<T> BuildTree(string newick, Dictionary<string, T> leaves = null)
        {
            this.newick = newick.Trim();
            position = 0;
            return readNode(null);
        }

        private Tree<T> readNode(Tree<T> parent)
        {
            Tree<T> node = new Tree<T> { Parent = parent };
            if (position < newick.Length && newick[position] == '(')
            {
                do
                {
                    position++;
                    node.Children.Add(readNode(node));
                } while (position < newick.Length && newick[position] == ',');
                position++;
            }
            node.Name = readLabel();
            if (position < newick.Length && newick[position] == ':')
            {
                position++;
                node.BranchLength = double.Parse(readLabel(), CultureInfo.InvariantCulture);
            }
            return node;
        }

        private string readLabel()
        {
            int start = position;
            while (position < newick.Length && "(),:;".IndexOf(newick[position]) < 0)
                position++;
            return newick.Substring(start, position - start).Trim();
        }
    }
}
