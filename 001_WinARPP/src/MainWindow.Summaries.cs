/*
 * Turns analysis output files into tab-separated summary files, one window button at a time. Most
 * handlers pick an input with a file dialog, tally or reshape its rows in dictionaries, and write
 * the result into the input's folder. testQABButton_Click and pmsButton_Click write under
 * outputPath instead. The clustering handler first swaps '*' for '@' in sequence names, and
 * combineDistAnnotButton_Click swaps them back when it reads a distances file that the clustering
 * step produced. The PropertyChanged event is routed through the propertyChanged field, which
 * OnPropertyChanged raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;


using Microsoft.Win32;

using TBKMath;

using MMLib3;

namespace WinARPP
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        //Get summaries of relative frequencies for VGenes and JGenes and CDR3 lengths
        private void getSummaryStatsButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog makes ShowDialog return false, so the handler returns before
            // reading anything.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Navigate to RearrangementSummary.txt file.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (!ofd.ShowDialog().Value)
            {
                return;
            }
            // All three output files go into the folder of the chosen summary file, and
            // File.CreateText overwrites any earlier copies.
            string projPath = Directory.GetParent(ofd.FileName).FullName;
            ARPPLib.ARPPSummaryCollection sc = ARPPLib.ARPPSummaryCollection.Read(ofd.FileName);

            Dictionary<string, int> vgenes = new Dictionary<string, int>();
            // Count VGenes
            for (int i = 0; i < sc.Count; i++)
            {
                // Only the text before the first '*' is kept, so alleles of one gene are pooled:
                // "IGHV4-39*01" and "IGHV4-39*02" both count under "IGHV4-39". A name with no '*'
                // is kept whole.
                string vgene = sc[i].RearrangPars.VGeneSegmentName.Split('*')[0];
                if (!vgenes.ContainsKey(vgene))
                {
                    vgenes.Add(vgene, 0);
                }
                vgenes[vgene] += 1;
            }

            Dictionary<string, int> jgenes = new Dictionary<string, int>();
            // Count JGenes
            for (int i = 0; i < sc.Count; i++)
            {
                // Strips the allele the same way as the V gene loop, so the J counts are per gene.
                string jgene = sc[i].RearrangPars.JGeneSegmentName.Split('*')[0];
                if (!jgenes.ContainsKey(jgene))
                {
                    jgenes.Add(jgene, 0);
                }
                jgenes[jgene] += 1;
            }

            // This is keyed by the string length of CDR3 ("No CDR3" counts as 0, as in the
            // CDR3Length column) and counts one entry per summary record.
            Dictionary<int, int> cdr3lengths = new Dictionary<int, int>();
            // Count CDR3Lengths
            for (int i = 0; i < sc.Count; i++)
            {
                // For example, "CARDYW" counts as length 6, while the literal "No CDR3" counts as
                // 0 instead of 7.
                int len = sc[i].CDR3 == "No CDR3" ? 0 : sc[i].CDR3.Length;
                if (!cdr3lengths.ContainsKey(len))
                {
                    cdr3lengths.Add(len, 0);
                }
                cdr3lengths[len] += 1;
            }

            // Write totals to text file
            using (StreamWriter sw = File.CreateText(projPath + "\\VGeneSummaryStatistics.txt"))
            {
                sw.WriteLine("IGHV\tcount");
                // Rows are not sorted; they come out in the dictionary's enumeration order.
                foreach (KeyValuePair<string, int> k in vgenes)
                {
                    sw.WriteLine(k.Key + "\t" + k.Value);
                }
            }

            // Write totals to text file
            using (StreamWriter sw = File.CreateText(projPath + "\\JGeneSummaryStatistics.txt"))
            {
                sw.WriteLine("IGHJ\tcount");
                foreach (KeyValuePair<string, int> k in jgenes)
                {
                    sw.WriteLine(k.Key + "\t" + k.Value);
                }
            }

            // Write totals to text file
            using (StreamWriter sw = File.CreateText(projPath + "\\CDR3LengthSummaryStatistics.txt"))
            {
                sw.WriteLine("CDR3Length\tcount");
                foreach (KeyValuePair<int, int> k in cdr3lengths)
                {
                    sw.WriteLine(k.Key + "\t" + k.Value);
                }
            }

            // textBox1 acts as a running log, so messages are appended rather than replacing
            // earlier ones.
            textBox1.Text += "Summary statistics done.\n";
        }

        /// <summary>
        /// Builds a nested map keyed by column 0 and then by the whole string in column 1, summing
        /// column 2 as a probability. Rows with the same pair add together. double.Parse throws if
        /// column 2 is not a number in the current culture.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> getNRegionProbabilities(string filename)
        {
            Table nRegionTable = new Table(filename);
            Dictionary<string, Dictionary<string, double>> dict = new Dictionary<string, Dictionary<string, double>>();

            // Gather dictionary of probabilities by VD/DJ, first nucleotides
            for (int i = 0; i < nRegionTable.NRows; i++)
            {
                string genesegtype = nRegionTable.Data[i, 0];
                if (!dict.ContainsKey(genesegtype))
                {
                    dict.Add(nRegionTable.Data[i, 0], new Dictionary<string, double>());
                }
                string firstnt = nRegionTable.Data[i, 1];
                if (!dict[genesegtype].ContainsKey(firstnt))
                {
                    dict[genesegtype].Add(firstnt, 0);
                }
                double prob = double.Parse(nRegionTable.Data[i, 2]);
                dict[genesegtype][firstnt] += prob;
            }
            return dict;
        }

        /// <summary>
        /// Same grouping as getNRegionProbabilities, but the inner key is the length of the
        /// column-1 string. For example, "AG" at 0.1 and "TC" at 0.2 under "VDN" merge into size 2
        /// with 0.3. An empty string gives size 0.
        /// </summary>
        private Dictionary<string, Dictionary<int, double>> getNSizeDictionary(string filename)
        {
            Table nRegionTable = new Table(filename);
            Dictionary<string, Dictionary<int, double>> dict = new Dictionary<string, Dictionary<int, double>>();

            // Gather dictionary of probabilities by VD/DJ, N-region sizes
            for (int i = 0; i < nRegionTable.NRows; i++)
            {
                string genesegtype = nRegionTable.Data[i, 0];
                if (!dict.ContainsKey(genesegtype))
                {
                    dict.Add(nRegionTable.Data[i, 0], new Dictionary<int, double>());
                }
                // Only the length matters here, so sequences of equal length share one probability
                // total.
                int size = nRegionTable.Data[i, 1].Length;
                if (!dict[genesegtype].ContainsKey(size))
                {
                    dict[genesegtype].Add(size, 0);
                }
                double prob = double.Parse(nRegionTable.Data[i, 2]);
                dict[genesegtype][size] += prob;
            }
            return dict;
        }

        //Get summaries of N-region size proportions for VD and DJ junctions
        private void summarizeNStatsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Navigate to NsPosteriorPMFs.txt file.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (!ofd.ShowDialog().Value)
            {
                return;
            }
            string projPath = Directory.GetParent(ofd.FileName).FullName;
            // The map is keyed by whatever column 0 holds; only the "VDN" and "DJN" groups are
            // written out below.
            Dictionary<string, Dictionary<int, double>> dict = getNSizeDictionary(ofd.FileName);

            // Write totals to text file
            if (dict.ContainsKey("VDN"))
            {
                // A missing "VDN" group means no VDNRegionStatistics.txt is written, and no
                // message says so.
                using (StreamWriter sw = File.CreateText(projPath + "\\VDNRegionStatistics.txt"))
                {
                    sw.WriteLine("size\tproportion");
                    foreach (KeyValuePair<int, double> k in dict["VDN"])
                    {
                        sw.WriteLine(k.Key + "\t" + k.Value);
                    }
                }
            }

            // Write totals to text file
            if (dict.ContainsKey("DJN"))
            {
                // Same output format as the VD file: one size and its summed proportion per line.
                using (StreamWriter sw = File.CreateText(projPath + "\\DJNRegionStatistics.txt"))
                {
                    sw.WriteLine("size\tproportion");
                    foreach (KeyValuePair<int, double> k in dict["DJN"])
                    {
                        sw.WriteLine(k.Key + "\t" + k.Value);
                    }
                }
            }
            textBox1.Text += "Summary statistics done.\n";
        }
        
        /// <summary>
        /// The custom accessors store subscribers in the propertyChanged delegate field, which
        /// OnPropertyChanged reads.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChanged += value; }
            remove { propertyChanged -= value; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying to a local before the null check means a subscriber removed between the
            // check and the call cannot leave a null delegate to invoke.
            var handler = propertyChanged;
            if (null != handler)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Clusters sequences into balls, starts with four, and keeps splitting off the most
        /// distant element of the widest ball until no radius exceeds the cutoff. It then aligns
        /// each cluster separately and writes all clusters as one FASTA file.
        /// </summary>
        private void testQABButton_Click(object sender, RoutedEventArgs e)
        {
            if (pc == null)
            {
                PC = readPolynucCollection(false);
            }
            // Maps each name to the same name with '*' replaced by '@', for example "IGHV4-39*01"
            // to "IGHV4-39@01". combineDistAnnotButton_Click turns '@' back into '*'.
            Dictionary<string, string> renames = new Dictionary<string, string>();
            List<string> names = PC.GetNames();
            foreach (string name in names)
            {
                renames.Add(name, name.Replace('*', '@'));
            }
            PC.Rename(renames);
            // Reassigns outputPath itself, so this handler's files and any later writes through
            // outputPath land in the clustering subfolder.
            outputPath = System.IO.Directory.CreateDirectory(outputPath + "\\clustering").FullName;
            QuasialleleBundle qab = new QuasialleleBundle(pc);
            List<string> vectors = pc.GetNames();

            // The metric below reads only this table, so every name passed to it must be a key at
            // both levels.
            Dictionary<string, Dictionary<string, double>> distances = qab.Distances;

            // Define metric
            Ball<string>.Metric distancer = delegate(string s1, string s2)
            {
                // The off-diagonal entry is read with the string.Compare-smaller name first, so
                // only that triangle has to exist. For example, with [a][b]=9, [a][a]=5 and
                // [b][b]=4, the value is 18-5-4=9.
                return ((string.Compare(s1, s2) <= 0 ? 2 * distances[s1][s2] : 2 * distances[s2][s1]) - distances[s1][s1] - distances[s2][s2]);
            };

            int nBalls = 4;
            double maxRadius = double.MinValue;

            // Threshold on ball radius: the splitting loop below runs while the largest radius is
            // above it.
            double cutOff = partAlleleThresholdBox.AsDouble(200);
            // Cluster into a fixed number of balls
            Tuple<List<Ball<string>>, bool, int> clustTuple = Ball<string>.Cluster2FixedNumberOfBalls(vectors, distancer, nBalls, 100);

            // Starting at double.MinValue ensures the first ball's radius always replaces it.
            maxRadius = double.MinValue;
            string mdeOld = string.Empty;

            // Find the maximum radius ball
            foreach (Ball<string> bal in clustTuple.Item1)
            {
                // The strict comparison means that on a tie, the first ball found supplies mdeOld.
                if (bal.Radius > maxRadius)
                {
                    maxRadius = bal.Radius;
                    mdeOld = bal.MostDistantElement;
                }
            }

            // Move the most distant element of the maximal ball into a new ball, and recluster
            while (maxRadius > cutOff)
            {
                // Rebuilds every existing ball without mdeOld and puts mdeOld alone in the extra
                // last slot, as the seed of a new ball. This relies on nBalls matching
                // clustTuple.Item1.Count, which the reassignment after clustering keeps true.
                List<string>[] newBalls = new List<string>[nBalls + 1];
                for (int i = 0; i < nBalls; i++)
                {
                    newBalls[i] = new List<string>();
                    foreach (string el in clustTuple.Item1[i].Elements)
                    {
                        if (el != mdeOld)
                        {
                            newBalls[i].Add(el);
                        }
                    }
                }
                newBalls[nBalls] = new List<string>() { mdeOld };
                // Okay, we've added another ball, can now recluster after we add the most distant sequence

                nBalls++;
                // Reclusters from these initial groupings rather than from scratch. The final
                // argument is 1000 here, against 100 in the first call.
                clustTuple = Ball<string>.Cluster2FixedNumberOfBalls(newBalls, distancer, 1000);
                // The clustering can return a different number of balls, so nBalls is taken from
                // the result before the next pass.
                nBalls = clustTuple.Item1.Count;
                maxRadius = double.MinValue;
                mdeOld = string.Empty;
                foreach (Ball<string> bal in clustTuple.Item1)
                {
                    if (bal.Radius > maxRadius)
                    {
                        maxRadius = bal.Radius;
                        mdeOld = bal.MostDistantElement;
                    }
                }
                // Write to file:  Sequence name, center name, radius of ball, distance to center
                using (StreamWriter sw = File.CreateText(outputPath + "\\distances" + clustTuple.Item1.Count + ".txt"))
                {
                    // Each pass writes its own file named by the ball count, such as
                    // distances5.txt. Each line holds element, center, radius and the metric
                    // distance to the center.
                    foreach (Ball<string> bal in clustTuple.Item1)
                    {
                        foreach (string element in bal.Elements)
                        {
                            sw.WriteLine(element + "\t" + bal.Center + "\t" + bal.Radius + "\t" + distancer(element, bal.Center));
                        }
                    }
                }
                // Logs the ball count and the largest radius after each split, so the loop's
                // progress toward the cutoff is visible.
                textBox1.Text += clustTuple.Item1.Count + "\t" + maxRadius + "\n";
            }
            // Alignments are made per cluster and then concatenated, so columns line up only
            // within a cluster.
            PolynucleotideCollection<char> alignment = new PolynucleotideCollection<char>();

            foreach (Ball<string> ball in clustTuple.Item1)
            {
                PolynucleotideCollection<char> clust = new PolynucleotideCollection<char>();
                foreach (string seqname in ball.Elements)
                {
                    clust.AddMember(pc[seqname]);
                }
                // A single-member cluster is passed through unaligned.
                if (clust.Count > 1)  // If there's only one, don't bother aligning.
                {
                    try
                    {
                        // If alignment throws, a message is shown and clust keeps its unaligned
                        // members, which are still added to the output.
                        clust = ClustalWrapper.RunClustalOmega(clust);
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show("exception thrown when aligning " + ball.Center + "\n" + exc.Message);
                    }
                }
                foreach (Polynucleotide<char> pnuc in clust)
                {
                    // Walks from the end of the sequence and trims one character per trailing '-',
                    // stopping at the first non-dash. For example, "ACG--" is trimmed twice.
                    for (int i = pnuc.Seq.Length - 1; i > -1; i--)
                    {
                        if (pnuc.Seq[i] != '-')
                        {
                            break;
                        }
                        pnuc.TrimRight(1);  // hop out of here when we get a nucleotide that isn't a dash
                    }
                    alignment.AddMember(pnuc);
                }
            }


            // Written into the clustering subfolder set above.
            Writer.WriteFasta(alignment, outputPath + "\\newalignment.fasta");
            textBox1.Text += "QAB tester done.\n";
        }

        // Combines a distances file with an annotations file.
        private void combineDistAnnotButton_Click(object sender, RoutedEventArgs e)
        {
            // open distances file
            OpenFileDialog ofd = new OpenFileDialog();
            // Expects the element name in column 0 and its center in column 1, as in the distances
            // files written by testQABButton_Click.
            ofd.Title = "Open distances file.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (!ofd.ShowDialog().Value)
            {
                return;
            }
            Table distTable = new Table(ofd.FileName);
            Dictionary<string, string> distances = new Dictionary<string, string>();
            for (int i = 0; i < distTable.NRows; i++)
            {
                // Reverses the '*' to '@' renaming done before clustering. A repeated element name
                // makes distances.Add throw.
                string s = distTable.Data[i, 0].Replace("@", "*");
                string t = distTable.Data[i, 1].Replace("@", "*");
                distances.Add(s, t);
            }

            Dictionary<string, int> roots = new Dictionary<string, int>();

            // ToArray takes a snapshot because the loop removes and re-adds keys, and changing a
            // dictionary while enumerating its Keys throws.
            foreach (string key in distances.Keys.ToArray())
            {
                // Root flag: 2 for an ordinary member, overwritten with 1 when the element is its
                // own center.
                roots.Add(key, 2);
                if (distances[key] == key) // This element is a center
                {
                    // A center's value becomes the text before its first '-' plus "-Cons". For
                    // example, "H12-3" becomes "H12-Cons".
                    string newkey = key.Split('-')[0] + "-Cons";
                    distances.Remove(key);
                    distances.Add(key, newkey);
                    roots[key] = 1;
                }
            }

            // open annotations file
            ofd.Title = "Open annotations file.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            // Reuses the same dialog; cancelling here returns without writing any output.
            if (!ofd.ShowDialog().Value)
            {
                return;
            }
            Table annotTable = new Table(ofd.FileName);
            Dictionary<string, List<string>> annotations = new Dictionary<string, List<string>>();

            // Make book of annotations by name
            for (int i = 1; i < annotTable.NRows; i++)
            {
                // Row 0 is skipped because it is written back out as the header. Columns 1 through
                // 4 are kept for each name, and a repeated name makes Add throw.
                annotations.Add(annotTable.Data[i, 0], new List<string>());
                for (int j = 1; j < 5; j++)
                {
                    annotations[annotTable.Data[i, 0]].Add(annotTable.Data[i, j]);
                }
            }

            // Now, go through the distances, and look up their annotation
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Title = "Save the new annotations file.";
            // Comparing with true handles the nullable result, so a closed dialog also returns.
            if (sfd.ShowDialog() != true)
            {
                return;
            }
            using (StreamWriter sw = File.CreateText(sfd.FileName))
            {
                // Copies the annotations header row unchanged, with all columns.
                sw.Write(annotTable.Data[0, 0]);
                for (int j = 1; j < annotTable.NColumns; j++)
                {
                    sw.Write("\t" + annotTable.Data[0, j]);
                }
                sw.WriteLine();

                // Add the consensus guys before any other data
                for (int i = 0; i < annotTable.NRows; i++)
                {
                    // Rows whose name contains "Cons" are copied whole, ahead of the merged rows.
                    // The scan starts at row 0, so the header is tested too.
                    if (annotTable.Data[i, 0].Contains("Cons"))
                    {
                        sw.Write(annotTable.Data[i, 0]);
                        for (int j = 1; j < annotTable.NColumns; j++)
                        {
                            sw.Write("\t" + annotTable.Data[i, j]);
                        }
                        sw.WriteLine();
                    }
                }

                // Each line holds the name, its four annotation columns, the root flag, then the
                // center name, or the "-Cons" name for a center. Any name missing from the
                // annotations file makes the lookup throw KeyNotFoundException.
                foreach (string name1 in distances.Keys)
                {
                    sw.Write(name1);
                    foreach (string name2 in annotations[name1])
                    {
                        sw.Write("\t" + name2);
                    }
                    sw.Write("\t" + roots[name1]);
                    sw.WriteLine("\t" + distances[name1]);
                }
            }
        }
        // Extracts the names of guys with IGHV4-39*01 from the Summary data
        private void button12_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "Navigate to RearrangementSummary.txt file.";
            ofd.Filter = "text files|*.txt|all files|*.*";
            if (!ofd.ShowDialog().Value)
            {
                return;
            }
            string projPath = Directory.GetParent(ofd.FileName).FullName;
            ARPPLib.ARPPSummaryCollection sc = ARPPLib.ARPPSummaryCollection.Read(ofd.FileName);

            List<string> names = new List<string>();
            // Collect query names
            for (int i = 0; i < sc.Count; i++)
            {
                // Compares the full allele string, so only exact "IGHV4-39*01" records match,
                // unlike the allele-stripped counts above.
                if (sc[i].RearrangPars.VGeneSegmentName == "IGHV4-39*01")
                {
                    names.Add(sc[i].QueryName);
                }
            }
            // One query name per line, in summary order; any earlier ExtractedNames.txt is
            // overwritten.
            using (StreamWriter sw = File.CreateText(projPath + "\\ExtractedNames.txt"))
            {
                foreach (string n in names)
                {
                    sw.WriteLine(n);
                }
            }
        }

        private void button5_Click_1(object sender, RoutedEventArgs e)
        {
            translateCollection();
        }

        private void pmsButton_Click(object sender, RoutedEventArgs e)
        {
            PolynucleotideCollection<char> alignment = readPolynucCollection(false);
            // The reference is found by the exact name "reference"; without it nothing is
            // computed.
            if (!alignment.Contains("reference"))
            {
                textBox1.Text += "The alignment must contain a reference sequence called reference.\n";
                return;
            }
            // Every other sequence is indexed from 0 to refLength-1, so each must be at least as
            // long as the reference.
            int refLength = alignment["reference"].Seq.Length;
            // One row per non-reference sequence, which is why the size is Count-1.
            int[][] pms = new int[alignment.Count - 1][];
            List<string> names = alignment.GetNames();
            names.Remove("reference");
            for (int i = 0; i < names.Count; i++)
            {
                pms[i] = new int[refLength];
                for (int j=0;j<refLength;j++){
                    // A position scores 0 when NucleotideChars.AreConsistent accepts the pair, and
                    // 1 otherwise.
                    if (NucleotideChars.AreConsistent(alignment[names[i]].Seq[j],alignment["reference"].Seq[j])){
                        pms[i][j]=0;
                    }else{
                        pms[i][j]=1;
                    }
                }
            }
            // Rows follow the order of names, with no header and no name column. A row such as
            // "0\t1\t0" marks a mismatch at the second position.
            using (StreamWriter sw = File.CreateText(outputPath + "\\" + alignment.Name + ".mutations.txt"))
            {
                for (int i = 0; i < names.Count; i++)
                {
                    for (int j = 0; j < refLength; j++)
                    {
                        sw.Write((j==0?"":"\t") + pms[i][j]);
                    }
                    sw.WriteLine();
                }
            }
        }
    }
}
