/*
 * Filters a sequence collection by name, once for each search term, and writes each term's matches
 * to its own FASTA file in the output folder. Terms come from the comma-separated text box, which
 * can be typed in or filled from a text file with one term per line. Each term's match count is
 * appended to the log box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ARPPLib;
using Microsoft.Win32;
using MMLib3;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for SearchSequenceCollectionDialog.xaml
    /// </summary>
    public partial class SearchSequenceCollectionDialog : Window
    {
        MMLib3.PolynucleotideCollection<char> pc;
        string outputPath;
        /// <summary>
        /// Replaced for every term in searchTitles, so after a search it holds only the last term's
        /// matches.
        /// </summary>
        PolynucleotideCollection<char> result = new PolynucleotideCollection<char>();

        public SearchSequenceCollectionDialog(PolynucleotideCollection<char> pc, string outputPath)
        {
            InitializeComponent();
            this.pc = pc;
            this.outputPath = outputPath;
            pcBox.Text = pc.Name;
        }

        private void searchTitlesButton_Click(object sender, RoutedEventArgs e)
        {
            // Split keeps spaces and empty entries. For example, "a, b" searches "a" and " b", and
            // an empty entry matches every name because Contains("") is true.
            string[] criteria = searchTextBox.Text.Split(',');
            searchTitles(criteria);
        }

        private void searchTitles(string[] searchTerms)
        {
            foreach (string searchTerm in searchTerms)
            {
                result = new PolynucleotideCollection<char>();
                foreach (Polynucleotide<char> p in pc)
                {
                    // Contains here is an ordinal, case-sensitive substring test.
                    if (p.Name.Contains(searchTerm))
                        result.AddMember(p);
                }
                // The term itself becomes the file name, placed under outputPath after a
                // backslash.
                Writer.WriteFasta(result, outputPath + @"\" + searchTerm + ".fasta");
                textBox1.Text += searchTerm + ": " + result.Count + "\n";
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Open file containing search terms.";
             ofd.Filter = "text files|*.txt|all files|*.*";
             bool? result  = ofd.ShowDialog();
            if (result != true)
                return;

            // Clearing first makes loaded terms replace whatever was typed rather than append to
            // it.
            searchTextBox.Text = string.Empty;
            using (System.IO.StreamReader sr = System.IO.File.OpenText(ofd.FileName))
            {
                while (!sr.EndOfStream)
                {
                    string searchTerm = sr.ReadLine();
                    searchTerm = searchTerm.Trim();
                    // Blank or whitespace-only lines are skipped, so they never add an empty term.
                    if (searchTerm.Length > 0)
                        searchTextBox.Text += searchTerm + ",";
                }
            }
            // Drops the trailing comma so Split yields no final empty term. For example, lines "a"
            // and "b" give "a,b," and then "a,b".
            if (searchTextBox.Text.Length > 0)
                searchTextBox.Text = searchTextBox.Text.Remove(searchTextBox.Text.Length - 1);
        }

        private void searchSequencesButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("This function has not been implemented yet.");
        }
    }
}
