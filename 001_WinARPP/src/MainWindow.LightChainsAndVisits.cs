/*
 * Two button-driven analyses live here, both picking their inputs through file dialogs and writing
 * tab-separated tables beside the first file chosen. The light-chain run groups read names by
 * heavy-chain clone, splits each group into kappa and lambda reads, aligns groups of two or more
 * with Clustal Omega and passes them to GetClones, then appends one row per read to
 * LightCloneAssignments.txt. The mutation run turns rows of clone, visit label and value into
 * counts, means, sample variances and first- or last-appearance tallies across six output files.
 * The two static and instance mutation helpers at the end stand apart from both runs. The fields
 * riGlobal, outPath and outputPath are set as the runs go.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ARPPLib;
using MMLib3;
using Microsoft.Win32;
using TBKMath;
using RallaRio;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Light Chain Clone Assignment

        private void assignLightChainsGivenHeavyChains()
        {
            // The run info is read once into the shared riGlobal field; the Chain property on it
            // is overwritten several times below as kappa and lambda work alternates.
            riGlobal = readRunInfo();

            OpenFileDialog d = new OpenFileDialog();
            d.Title = "Open heavy-chain clone assignments file.";
            d.Filter = "text files|*.txt|all files|*.*";

            // ShowDialog returns a nullable bool whose Value is false on cancel, so cancelling any
            // of the first three dialogs ends the run before anything is read or written.
            if (!d.ShowDialog().Value == true)
                return;
            // The output file is placed in the folder that holds the heavy-chain assignment file.
            outPath = Directory.GetParent(d.FileName);

            Table t = new Table(d.FileName);

            #region making hClone dictionary
            Dictionary<string, List<string>> clones = new Dictionary<string, List<string>>();
            // Row 0 is skipped as a header; each later row gives a clone in column 0, a read name
            // in column 1 and a further label in column 2.
            for (int row = 1; row < t.NRows; row++)
            {
                string clone = t.Data[row, 0];
                // With the checkbox unticked the key joins columns 0 and 2, so a row with "C5" and
                // "2" is grouped under "C5.2"; ticked, all rows sharing column 0 merge into one
                // group.
                if (!this.useClansCheckBox.IsChecked.Value)
                    clone += "." + t.Data[row, 2];
                if (!clones.ContainsKey(clone))
                    clones.Add(clone, new List<string>());
                // Duplicate read names within one group are kept as repeated entries.
                clones[clone].Add(t.Data[row, 1]);
            }
            #endregion
            #region getting K seqs

            d.Title = "Open kappa chain sequence collection.";
            d.Filter = "fasta files|*.fasta|all files|*.*";

            if (!d.ShowDialog().Value == true)
                return;

            PolynucleotideCollection<char> kPC = MMLib3.Reader.ReadFasta(d.FileName, false);
            // Maps each read name to its chain label for the output step; Add throws if a name
            // already exists, including a name present in both the kappa and lambda files.
            Dictionary<string, string> chains = new Dictionary<string, string>();
            foreach (Polynucleotide<char> seq in kPC)
                chains.Add(seq.Name, "kappa");
            #endregion
            #region getting L seqs

            d.Title = "Open lambda chain sequence collection.";
            d.Filter = "fasta files|*.fasta|all files|*.*";

            if (!d.ShowDialog().Value == true)
                return;

            PolynucleotideCollection<char> lPC = MMLib3.Reader.ReadFasta(d.FileName, false);
            foreach (Polynucleotide<char> seq in lPC)
                chains.Add(seq.Name, "lambda");
            #endregion

            #region getting K Clans

            d.Title = "Open kappa chain rearrangement parameters prior file. Press cancel to use uniform prior.";
            d.Filter = "text files|*.txt|all files|*.*";

            // The freshly built object is replaced on both branches, by the file's contents or by
            // a uniform prior.
            PMFOnRearrangementParameters kPrior = new PMFOnRearrangementParameters();
            // Unlike the earlier dialogs, cancelling here does not end the run; it switches to a
            // uniform prior.
            if (d.ShowDialog().Value == true)
                kPrior = PMFOnRearrangementParameters.Read(d.FileName);
            else
            {
                // The chain type on the shared run info is set before the uniform prior is
                // computed, and is reset again per group below.
                riGlobal.Chain = ChainType.Kappa;
                kPrior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
            }
            #endregion
            #region getting L Clans

            d.Title = "Open lambda chain rearrangement parameters prior file. Press cancel to use uniform prior.";
            d.Filter = "text files|*.txt|all files|*.*";

            PMFOnRearrangementParameters lPrior = new PMFOnRearrangementParameters();
            // Same choice as for kappa: a chosen file is read, cancelling gives a uniform prior.
            if (d.ShowDialog().Value == true)
                lPrior = PMFOnRearrangementParameters.Read(d.FileName);
            else
            {
                riGlobal.Chain = ChainType.Lambda;
                lPrior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
            }
            #endregion

            // Each heavy-chain group is handled on its own and its rows are appended before the
            // next group starts.
            foreach (KeyValuePair<string, List<string>> kvp in clones)
            {
                #region making cloneK/L PCs
                PolynucleotideCollection<char> cloneK = new PolynucleotideCollection<char>();
                PolynucleotideCollection<char> cloneL = new PolynucleotideCollection<char>();

                foreach (string member in kvp.Value)
                {
                    // Kappa is checked first, so a name found in both collections counts as kappa;
                    // names in neither are dropped silently.
                    if (kPC.Contains(member))
                        cloneK.AddMember(kPC[member]);
                    else if (lPC.Contains(member))
                        cloneL.AddMember(lPC[member]);
                }
                #endregion

                #region setting up and running Cs
                ProcessingPacket packet = new ProcessingPacket();
                packet.RI = riGlobal;

                // Starts empty, so a group with no kappa or lambda reads writes no rows.
                List<string> lightClones = new List<string>();

                #region doing a set of Ks
                if (cloneK.Count > 0)
                {
                    PC = kPC;
                    packet.Query = this.pc;
                    packet.RI.Chain = ChainType.Kappa;
                    riGlobal.Chain = ChainType.Kappa;

                    // Alignment and clone calling run only for two or more reads; a lone read is
                    // written as clone 0 with the label Singleton.
                    if (cloneK.Count > 1)
                    {
                        try
                        {
                            // If alignment fails the group is reported and skipped, so one
                            // failing group does not stop the whole run.
                            cloneK = ClustalWrapper.RunClustalOmega(cloneK);
                        }
                        catch
                        {
                            textBox1.Text += "Clustal Omega failed on the kappa reads of group " + kvp.Key + "; the group is skipped.\n";
                            // The continue leaves the whole group, so its lambda reads are not
                            // processed and nothing is written for it.
                            continue;
                        }

                        // This assignment replaces the list, while the lambda branch appends with
                        // AddRange, so a group with both chains ends with kappa results followed
                        // by lambda results.
                        lightClones = this.GetClones(cloneK, kPrior);
                    }
                    else
                    {
                        foreach (var member in cloneK)
                        {
                            // The line is built as name, tab, 0, tab, Singleton and a newline,
                            // matching the three tab-separated fields the output step splits out.
                            lightClones.Add(member.Name + "\t" + 0 + "\tSingleton\n");
                        }
                    }
                    // The group key is stored as the collection name so the output rows can carry
                    // the heavy-chain group label.
                    cloneK.Name = kvp.Key;
                }
                #endregion

                #region doing a set of Ls
                if (cloneL.Count > 0)
                {
                    PC = lPC;
                    packet.Query = this.pc;
                    packet.RI.Chain = ChainType.Lambda;
                    riGlobal.Chain = ChainType.Lambda;

                    if (cloneL.Count > 1)
                    {
                        try
                        {
                            // The lambda alignment follows the same rule as kappa: only groups of
                            // two or more reads are aligned.
                            cloneL = ClustalWrapper.RunClustalOmega(cloneL);
                        }
                        catch
                        {
                            textBox1.Text += "Clustal Omega failed on the lambda reads of group " + kvp.Key + "; the group is skipped.\n";
                            // Failing here also discards the kappa results already computed for
                            // this group, since output comes after both branches.
                            continue;
                        }

                        lightClones.AddRange(this.GetClones(cloneL, lPrior));
                    }
                    else
                    {
                        foreach (var member in cloneL)
                        {
                            // Lambda singletons get the same clone number 0 as kappa singletons;
                            // the K or L prefix added at output tells them apart.
                            lightClones.Add(member.Name + "\t" + 0 + "\tSingleton\n");
                        }
                    }
                    cloneL.Name = kvp.Key;
                }
                #endregion
                #endregion

                #region writing output
                // AppendText creates the file if needed and otherwise appends, so repeated runs
                // add their rows after those already in the file.
                using (StreamWriter output = File.AppendText(outPath + "\\LightCloneAssignments.txt"))
                {
                    foreach (string results in lightClones)
                    {
                        // For a kappa result "read7\t0\tSingleton\n" the row written is the group
                        // label, read7, K0 and Singleton; the trailing newline comes from the last
                        // field, which is why Write rather than WriteLine is used.
                        String[] data = results.Split('\t');
                        if (chains[data[0]] == "kappa")
                            output.Write(cloneK.Name + "\t" + data[0] + "\t" + "K" + data[1] + "\t" + data[2]);
                        else if (chains[data[0]] == "lambda")
                            output.Write(cloneL.Name + "\t" + data[0] + "\t" + "L" + data[1] + "\t" + data[2]);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Click handler that starts the light-chain assignment run.
        /// </summary>
        private void button13_Click(object sender, RoutedEventArgs e)
        {
            assignLightChainsGivenHeavyChains();
        }
        #endregion
        #region Trajectory Tree Visit Evaluations
        /// <summary>
        /// Reads one table, fills a clone-to-visit-to-values map, then derives every summary from
        /// that map and from counts; the order matters because means need counts and variances need
        /// means.
        /// </summary>
        private void processMutationData()
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Title = "Navigate to mutation list.";
            d.Filter = "text files|*.txt|all files|*.*";

            if (!d.ShowDialog().Value == true)
                return;

            // Held as a string, unlike outPath above; every output file of this run is written
            // into this folder.
            outputPath = Directory.GetParent(d.FileName).FullName;

            // Reading begins at row 0, and each row must hold a clone name, a label ending in a
            // visit number after its last V, and a number that double.Parse accepts.
            Table t = new Table(d.FileName);
            Dictionary<string, Dictionary<int, List<double>>> values = new Dictionary<string, Dictionary<int, List<double>>>();
            for (int i = 0; i < t.NRows; i++)
            {
                if (!values.ContainsKey(t.Data[i, 0]))
                    values.Add(t.Data[i, 0], new Dictionary<int, List<double>>());
                String[] splitter = t.Data[i, 1].Split('V');
                // For a label such as "P12V3" the split gives "P12" and "3", and Last yields visit
                // 3; int.Parse throws if the text after the last V is not an integer.
                int visit = int.Parse(splitter.Last());
                if (!values[t.Data[i, 0]].ContainsKey(visit))
                    values[t.Data[i, 0]].Add(visit, new List<double>());
                double tmp = double.Parse(t.Data[i, 2]);
                values[t.Data[i, 0]][visit].Add(tmp);
            }

            List<int> allVisits = new List<int>();
            List<string> allClones = new List<string>();
            // Every count is the length of a value list, and lists exist only once a value is
            // added, so each stored count is at least 1.
            Dictionary<string, Dictionary<int, int>> counts = new Dictionary<string, Dictionary<int, int>>();
            foreach (KeyValuePair<string, Dictionary<int, List<double>>> c in values)
            {
                if (!allClones.Contains(c.Key))
                    allClones.Add(c.Key);
                if (!counts.ContainsKey(c.Key))
                    counts.Add(c.Key, new Dictionary<int, int>());
                foreach (KeyValuePair<int, List<double>> v in c.Value)
                {
                    if (!allVisits.Contains(v.Key))
                        allVisits.Add(v.Key);
                    if (!counts[c.Key].ContainsKey(v.Key))
                        counts[c.Key].Add(v.Key, v.Value.Count);
                }
            }
            // Sorting puts every table's visit columns and rows in ascending order; allClones
            // keeps the order in which clones were first met.
            allVisits.Sort();

            #region First module--count by clone and visit
            // Per visit, the sum over clones equals the number of input rows for that visit.
            Dictionary<int, int> totals = new Dictionary<int, int>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp1 in counts)
            {
                foreach (KeyValuePair<int, int> kvp2 in kvp1.Value)
                {
                    if (!totals.ContainsKey(kvp2.Key))
                        totals.Add(kvp2.Key, 0);
                    totals[kvp2.Key] += kvp2.Value;
                }
            }

            // Per clone, the number of input rows across all visits.
            Dictionary<string, int> overalls = new Dictionary<string, int>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp in counts)
            {
                if (!overalls.ContainsKey(kvp.Key))
                    overalls.Add(kvp.Key, 0);
                foreach (KeyValuePair<int, int> kvp2 in kvp.Value)
                {
                    overalls[kvp.Key] += kvp2.Value;
                }
            }

            Dictionary<string, int> firstAppearances = new Dictionary<string, int>();
            foreach (string k in counts.Keys)
            {
                // Seeded with Int32.MaxValue so the first visit seen lowers it; because every
                // count is positive, the result is the clone's smallest visit, so visits 3, 1 and
                // 5 give 1.
                firstAppearances.Add(k, Int32.MaxValue);
                foreach (KeyValuePair<int, int> kvp in counts[k])
                {
                    if (kvp.Key < firstAppearances[k] && kvp.Value > 0)
                        firstAppearances[k] = kvp.Key;
                }
            }

            Dictionary<string, int> lastAppearances = new Dictionary<string, int>();
            foreach (string k in counts.Keys)
            {
                // Mirror of the step above seeded with Int32.MinValue; visits 3, 1 and 5 give 5.
                lastAppearances.Add(k, Int32.MinValue);
                foreach (KeyValuePair<int, int> kvp in counts[k])
                {
                    if (kvp.Key > lastAppearances[k] && kvp.Value > 0)
                        lastAppearances[k] = kvp.Key;
                }
            }

            // CreateText overwrites any earlier file; the header starts with a tab so its visit
            // numbers sit over the count columns, leaving the first column for clone names.
            using (StreamWriter output = File.CreateText(outputPath + "\\CountByCloneAndVisit.txt"))
            {
                foreach (int k in allVisits)
                {
                    output.Write("\t" + k);
                }
                output.WriteLine("\tTotal" + "\tFirstAppearance" + "\tLastAppearance");
                foreach (string clone in allClones)
                {
                    output.Write(clone);
                    foreach (int v in allVisits)
                    {
                        // A clone with no data at a visit is written as 0 rather than left blank.
                        if (counts.ContainsKey(clone))
                        {
                            if (counts[clone].ContainsKey(v))
                                output.Write("\t" + counts[clone][v]);
                            else
                                output.Write("\t" + 0);
                        }
                        else
                            output.Write("\t" + 0);
                    }
                    output.WriteLine("\t" + overalls[clone] + "\t" + firstAppearances[clone] + "\t" + lastAppearances[clone]);
                }
                // Bottom row of per-visit totals, with no cell under the Total, FirstAppearance
                // and LastAppearance columns.
                output.Write("Total");
                foreach (int k in allVisits)
                {
                    output.Write("\t" + totals[k]);
                }
                output.WriteLine();
            }
            #endregion
            #region Second module--means by clone and visit
            Dictionary<string, Dictionary<int, double>> means = new Dictionary<string, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, List<double>>> kvp1 in values)
            {
                if (!means.ContainsKey(kvp1.Key))
                    means.Add(kvp1.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, List<double>> kvp2 in kvp1.Value)
                {
                    if (!means[kvp1.Key].ContainsKey(kvp2.Key))
                        means[kvp1.Key].Add(kvp2.Key, 0);
                    foreach (var i in kvp2.Value)
                    {
                        means[kvp1.Key][kvp2.Key] += i;
                    }
                    // Dividing the running sum by the list length gives the plain mean; the
                    // divisor is never zero because every list holds at least one value.
                    means[kvp1.Key][kvp2.Key] = means[kvp1.Key][kvp2.Key] / kvp2.Value.Count;
                }
            }

            Dictionary<string, Dictionary<int, double>> variances = new Dictionary<string, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, List<double>>> kvp1 in values)
            {
                if (!variances.ContainsKey(kvp1.Key))
                    variances.Add(kvp1.Key, new Dictionary<int, double>());
                foreach (KeyValuePair<int, List<double>> kvp2 in kvp1.Value)
                {
                    if (!variances[kvp1.Key].ContainsKey(kvp2.Key))
                        variances[kvp1.Key].Add(kvp2.Key, 0);
                    foreach (var i in kvp2.Value)
                    {
                        variances[kvp1.Key][kvp2.Key] += i * i;
                    }
                    // Sample variance as (sum of squares minus n times mean squared) over n minus
                    // 1, so values 1 and 3 give (10 minus 8) over 1 = 2; a single value makes the
                    // divisor zero, which in double arithmetic yields NaN or infinity rather than
                    // an exception.
                    variances[kvp1.Key][kvp2.Key] = (variances[kvp1.Key][kvp2.Key] - kvp2.Value.Count * Math.Pow(means[kvp1.Key][kvp2.Key], 2)) / (kvp2.Value.Count - 1);
                }
            }

            Dictionary<int, double> visitMeans = new Dictionary<int, double>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in means)
            {
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!visitMeans.ContainsKey(kvp2.Key))
                        visitMeans.Add(kvp2.Key, 0);
                    // Mean times count recovers each clone's sum at that visit, so dividing by the
                    // visit total gives the pooled mean of all values; a clone mean 2 over 2
                    // values and another of 5 over 1 give (4 + 5) / 3 = 3.
                    visitMeans[kvp2.Key] += kvp2.Value * counts[kvp.Key][kvp2.Key];
                }
            }
            // The keys are copied first so values can be reassigned while looping over them.
            foreach (int k in visitMeans.Keys.ToArray())
            {
                visitMeans[k] = visitMeans[k] / totals[k];
            }

            Dictionary<string, double> cloneMeans = new Dictionary<string, double>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in means)
            {
                if (!cloneMeans.ContainsKey(kvp.Key))
                    cloneMeans.Add(kvp.Key, 0);
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    // Same weighting per clone across visits, so after dividing by overalls each
                    // entry is the mean of all of that clone's values.
                    cloneMeans[kvp.Key] += kvp2.Value * counts[kvp.Key][kvp2.Key];
                }
            }
            foreach (string k in cloneMeans.Keys.ToArray())
            {
                cloneMeans[k] = cloneMeans[k] / overalls[k];
            }

            using (StreamWriter output = File.CreateText(outputPath + "\\MuByCloneAndVisit.txt"))
            {
                foreach (int k in allVisits)
                {
                    output.Write("\t" + k);
                }
                output.WriteLine("\tOverall");
                foreach (string clone in allClones)
                {
                    output.Write(clone);
                    foreach (int v in allVisits)
                    {
                        if (means.ContainsKey(clone))
                        {
                            if (means[clone].ContainsKey(v))
                                output.Write("\t" + means[clone][v]);
                            else
                                output.Write("\tNA");
                        }
                        else
                            output.Write("\tNA");
                    }
                    output.WriteLine("\t" + cloneMeans[clone]);
                }
                output.Write("Overall");
                foreach (int k in allVisits)
                {
                    output.Write("\t" + visitMeans[k]);
                }
                output.WriteLine();
            }

            using (StreamWriter output = File.CreateText(outputPath + "\\VarByCloneAndVisit.txt"))
            {
                foreach (int k in allVisits)
                {
                    output.Write("\t" + k);
                }
                output.WriteLine("\tOverall");
                foreach (string clone in allClones)
                {
                    output.Write(clone);
                    foreach (int v in allVisits)
                    {
                        if (variances.ContainsKey(clone))
                        {
                            if (variances[clone].ContainsKey(v))
                                output.Write("\t" + variances[clone][v]);
                            else
                                output.Write("\tNA");
                        }
                        else
                            output.Write("\tNA");
                    }
                    // No overall variance is computed, so the Overall column and the Overall row
                    // below are left as empty cells.
                    output.WriteLine("\t");
                }
                output.Write("Overall");
                foreach (int k in allVisits)
                {
                    output.Write("\t");
                }
                output.WriteLine();
            }
            #endregion
            #region Third module--count by visit and first or last appearance
            // Outer key is the visit, inner key the clone's first appearance, value the number of
            // values; a clone first seen at visit 1 with 2 values at visit 3 adds 2 to
            // firstCounter[3][1].
            Dictionary<int, Dictionary<int, int>> firstCounter = new Dictionary<int, Dictionary<int, int>>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp in counts)
            {
                foreach (KeyValuePair<int, int> kvp2 in kvp.Value)
                {
                    if (!firstCounter.ContainsKey(kvp2.Key))
                        firstCounter.Add(kvp2.Key, new Dictionary<int, int>());
                    int firstApp = firstAppearances[kvp.Key];
                    if (!firstCounter[kvp2.Key].ContainsKey(firstApp))
                        firstCounter[kvp2.Key].Add(firstApp, 0);
                    firstCounter[kvp2.Key][firstApp] += kvp2.Value;
                }
            }

            using (StreamWriter output = File.CreateText(outputPath + "\\CountByVisitAndFirstAppearance.txt"))
            {
                output.Write("First.Appearance");
                foreach (int v in allVisits)
                {
                    output.Write("\t" + v);
                }
                output.WriteLine("\tTotal");
                // Rows are first-appearance visits and columns are visits, so a cell reads
                // firstCounter[column][row]; since a first appearance never exceeds a visit that
                // has data, cells whose row is later than their column are always 0.
                foreach (int k in allVisits)
                {
                    output.Write(k);
                    foreach (int v in allVisits)
                    {
                        if (firstCounter.ContainsKey(v))
                        {
                            if (firstCounter[v].ContainsKey(k))
                                output.Write("\t" + firstCounter[v][k]);
                            else
                                output.Write("\t0");
                        }
                        else
                            output.Write("\t0");
                    }
                    output.WriteLine();
                }
                // The Overall row reuses the per-visit totals, which equal the column sums of this
                // table.
                output.Write("Overall");
                foreach (int k in allVisits)
                {
                    output.Write("\t" + totals[k]);
                }
                output.WriteLine();
            }

            Dictionary<int, Dictionary<int, int>> lastCounter = new Dictionary<int, Dictionary<int, int>>();
            foreach (KeyValuePair<string, Dictionary<int, int>> kvp in counts)
            {
                // Looked up once per clone because it does not vary across that clone's visits.
                int lastApp = lastAppearances[kvp.Key];
                foreach (KeyValuePair<int, int> kvp2 in kvp.Value)
                {
                    if (!lastCounter.ContainsKey(kvp2.Key))
                        lastCounter.Add(kvp2.Key, new Dictionary<int, int>());
                    if (!lastCounter[kvp2.Key].ContainsKey(lastApp))
                        lastCounter[kvp2.Key].Add(lastApp, 0);
                    lastCounter[kvp2.Key][lastApp] += kvp2.Value;
                }
            }

            using (StreamWriter output = File.CreateText(outputPath + "\\CountByVisitAndLastAppearance.txt"))
            {
                output.Write("Last.Appearance");
                foreach (int v in allVisits)
                {
                    output.Write("\t" + v);
                }
                output.WriteLine("\tTotal");
                // Same layout as the first-appearance table; here cells whose row is earlier than
                // their column are always 0, since a last appearance is never before any visit
                // with data.
                foreach (int k in allVisits)
                {
                    output.Write(k);
                    foreach (int v in allVisits)
                    {
                        if (lastCounter.ContainsKey(v))
                        {
                            if (lastCounter[v].ContainsKey(k))
                                output.Write("\t" + lastCounter[v][k]);
                            else
                                output.Write("\t0");
                        }
                        else
                            output.Write("\t0");
                    }
                    output.WriteLine();
                }
                output.Write("Overall");
                foreach (int k in allVisits)
                {
                    output.Write("\t" + totals[k]);
                }
                output.WriteLine();
            }

            Dictionary<int, Dictionary<int, double>> firstMus = new Dictionary<int, Dictionary<int, double>>();
            foreach (KeyValuePair<string, Dictionary<int, double>> kvp in means)
            {
                foreach (KeyValuePair<int, double> kvp2 in kvp.Value)
                {
                    if (!firstMus.ContainsKey(kvp2.Key))
                        firstMus.Add(kvp2.Key, new Dictionary<int, double>());
                    int firstApp = firstAppearances[kvp.Key];
                    if (!firstMus[kvp2.Key].ContainsKey(firstApp))
                        firstMus[kvp2.Key].Add(firstApp, 0);
                    // Weighting by counts and then dividing by the matching firstCounter cell
                    // gives the mean of all values at that visit from clones first seen at the
                    // same visit; the divisor is the sum of the same weights, so it is never zero.
                    firstMus[kvp2.Key][firstApp] += kvp2.Value * counts[kvp.Key][kvp2.Key];
                }
            }
            foreach (int key in firstMus.Keys.ToArray())
            {
                foreach (int key2 in firstMus[key].Keys.ToArray())
                {
                    firstMus[key][key2] = firstMus[key][key2] / firstCounter[key][key2];
                }
            }


            using (StreamWriter output = File.CreateText(outputPath + "\\MuByVisitAndFirstAppearance.txt"))
            {
                output.Write("First.Appearance");
                foreach (int v in allVisits)
                {
                    output.Write("\t" + v);
                }
                output.WriteLine();
                foreach (int k in allVisits)
                {
                    output.Write(k);
                    foreach (int v in allVisits)
                    {
                        if (firstMus.ContainsKey(v))
                        {
                            if (firstMus[v].ContainsKey(k))
                                output.Write("\t" + firstMus[v][k]);
                            else
                                output.Write("\tNA");
                        }
                        else
                            output.Write("\tNA");
                    }
                    output.WriteLine();
                }
                // The Overall row is the pooled per-visit mean, not a mean over this table's
                // cells.
                output.Write("Overall");
                foreach (int k in allVisits)
                {
                    output.Write("\t" + visitMeans[k]);
                }
                output.WriteLine();
            }
            #endregion

            // Reports completion in the window's log box with the input file name.
            textBox1.Text += "Done: " + d.FileName + "\n";

        }

        /// <summary>
        /// Click handler that starts the mutation summary run.
        /// </summary>
        private void button14_Click(object sender, RoutedEventArgs e)
        {
            processMutationData();
        }

        /// <summary>
        /// Walks from the given node up through each parent to the root, appending each node's
        /// mutations, so the list holds the node's own mutations first and the root's last; nodes
        /// with no entry add nothing, and recursion depth equals the node's depth.
        /// </summary>
        private static void traceMutationsBack(Tree<string> tree, Dictionary<string, MutationList> mutations, List<Mutation> trajectoryList)
        {
            if (mutations.ContainsKey(tree.Name))
            {
                foreach (Mutation mutation in mutations[tree.Name].Mutations)
                {
                    trajectoryList.Add(mutation);
                }
            }
            if (tree.Parent != null)
            {
                MainWindow.traceMutationsBack(tree.Parent, mutations, trajectoryList);
            }
        }
        /// <summary>
        /// True only for two substitutions at the same position and of the same type where element
        /// 0 of the earlier mutation's Detail equals element 2 of the later one's; any other type,
        /// even at a matching position, returns false.
        /// </summary>
        private bool AreComplementary(Mutation laterMutation, Mutation earlierMutation)
        {
            if (laterMutation.Position != earlierMutation.Position)
                return false;
            if (laterMutation.Type != earlierMutation.Type)
                return false;
            if (laterMutation.Type == MutationType.Substitution && earlierMutation.Detail[0] == laterMutation.Detail[2])
                return true;
            return false;
        }

        #endregion
    }
}
