using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MMLib3
{
    /// <summary>
    /// A node of a rooted phylogenetic tree: its name, its children, its parent, the length of the
    /// branch leading to it, and whatever it holds (a sequence, for example).
    /// </summary>
    public class Tree<T>
    {
        public string Name { get; set; }
        public List<Tree<T>> Children { get; set; }
        public Tree<T> Parent { get; set; }
        public T Contents { get; set; }
        public double BranchLength { get; set; }

        /// <summary>
        /// Counts the unnamed nodes Decorate has named so far; static, so callers reset it.
        /// </summary>
        public static int NBaubles;

        public Tree()
        {
            Name = string.Empty;
            Children = new List<Tree<T>>();
        }

        /// <summary>
        /// Writes the subtree in Newick form, with a branch length on every node but the root.
        /// </summary>
        public string GetDescriptor()
        {
            return describe() + ";";
        }

        private string describe()
        {
            string s = Name;
            if (Children.Count > 0)
                s = "(" + string.Join(",", Children.Select(c => c.describe())) + ")" + s;
            if (Parent != null)
                s += ":" + BranchLength.ToString(CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>
        /// Hangs on each node the contents whose key is the node's name; an unnamed node is named
        /// "Bauble" and the running count NBaubles instead.
        /// </summary>
        public static void Decorate(Tree<T> tree, Dictionary<string, T> leaves)
        {
            if (leaves.ContainsKey(tree.Name))
                tree.Contents = leaves[tree.Name];
            else if (tree.Name.Length == 0)
                tree.Name = "Bauble" + (++NBaubles);
            foreach (Tree<T> child in tree.Children)
                Decorate(child, leaves);
        }

        /// <summary>
        /// Adds to nodes, parents before children, every node below the root that has children.
        /// </summary>
        public static void GetInternalNodes(Tree<T> tree, ref List<Tree<T>> nodes)
        {
            if (tree.Parent != null && tree.Children.Count > 0)
                nodes.Add(tree);
            foreach (Tree<T> child in tree.Children)
                GetInternalNodes(child, ref nodes);
        }

        /// <summary>
        /// Adds to tips, left to right, the nodes of the subtree that have no children.
        /// </summary>
        public static void GetTips(Tree<T> tree, List<Tree<T>> tips)
        {
            if (tree.Children.Count == 0)
                tips.Add(tree);
            foreach (Tree<T> child in tree.Children)
                GetTips(child, tips);
        }
    }
}
