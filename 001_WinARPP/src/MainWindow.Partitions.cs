using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MMLib3;
using ARPPLib;
using TBKMath;
using RallaRio;
using Troschuetz.Random.Generators;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region ExperimentalCode

        /// <summary>
        /// This is experimental code that has not been integrated into the analysis app.
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="mutations"></param>
        private void findReversions(Tree<string> tree, Dictionary<string, MutationList> mutations)
        {
            List<Tree<string>> tips = new List<Tree<string>>();
            Tree<string>.GetTips(tree, tips);
            Int32 numReversions = 0;

            foreach (Tree<string> tip in tips)
            {
                List<Mutation> lineage = new List<Mutation>();
                // The mutations are collected from this tip back toward the root. The pair loop
                // compares each mutation only with those after it in that list.
                traceMutationsBack(tip, mutations, lineage);
                for (int q = 0; q < lineage.Count; q++)
                {
                    // A mutation already marked as a revertant is skipped as the earlier partner.
                    // It can still be matched again as a later partner.
                    if (!lineage[q].Detail.Contains("Revertant"))
                    {
                        for (int r = q + 1; r < lineage.Count; r++)
                        {
                            if (AreComplementary(lineage[q], lineage[r]))
                            {
                                numReversions++;
                                // The marker is appended once for every complementary later
                                // mutation found, so Detail can contain it more than once. Once it
                                // is marked, later outer iterations skip this entry.
                                lineage[q].Detail += "\tRevertant";
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// This function simulates somatic hypermutation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void synthGoButton_Click(object sender, RoutedEventArgs e)
        {
            // RunInfo will tell us the chain and species associated with the sequence file.
            riGlobal = readRunInfo();
            // A GeneSegmentLibraryColleciton holds all the individual germline genes.
            GeneSegmentLibraryCollection glc = new GeneSegmentLibraryCollection(riGlobal.Chain, riGlobal.Species, true);

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            // Ask the user to read a file containing data on the probability of germline genes rearranging.
            if ((bool)dlg.ShowDialog())
            {
                prior = PMFOnRearrangementParameters.Read(dlg.FileName);
                outputPath = Directory.GetParent(dlg.FileName).FullName;
            }
            else // If they chose not to read a file, create a uniform prior.
            {
                prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(glc.GeneSegmentLibraries);
                // With a uniform prior, there is no prior file to sit beside, so the output goes
                // to the file manager's output directory.
                outputPath = fileManager.OutputDirectory;
            }
            // Attempt to read the file for NRegion probabilities.
            dlg.Title = "Open NsPosteriorPMFs.txt, or cancel to use no N-regions.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            Dictionary<string, Dictionary<string, double>> nRegionProbs;
            if ((bool)dlg.ShowDialog())
            {
                nRegionProbs = getNRegionProbabilities(dlg.FileName);
            }
            else // Cancel was selected, so we use probability 0 for nonempty N-regions
            {
                // With cancel, each N-region generator gets the empty string at probability 1.0,
                // so no synthetic rearrangement gets non-templated N nucleotides.
                nRegionProbs = new Dictionary<string, Dictionary<string, double>>();
                nRegionProbs.Add("VDN", new Dictionary<string, double>());
                nRegionProbs["VDN"].Add("", 1.0);
                nRegionProbs.Add("DJN", new Dictionary<string, double>());
                nRegionProbs["DJN"].Add("", 1.0);
            }

            // The RecombinationMaker will use the various distributions to simulate synthetic recombinations.
            RecombinationMaker RM = new RecombinationMaker(glc, prior);
            // We need to know how many it will make.
            int N = synthNumberBox.AsInt(1);
            // We can specify gene usage. First we ask which genes to use.
            RearrangementParameters rp = new RearrangementParameters();
            rp.VGeneSegmentName = VGeneBox.Text;
            rp.JGeneSegmentName = JGeneBox.Text;
            // The D gene is always "RANDOM", while V and J come from the text boxes as typed.
            rp.DGeneSegmentName = "RANDOM";
            // We need to make a random sequence generator for each N-region.
            NRegionGenerator vdn = new NRegionGenerator(nRegionProbs["VDN"]);
            NRegionGenerator djn = new NRegionGenerator(nRegionProbs["DJN"]);
            // Simulate recombination.
            PolynucleotideCollection<char> result = RM.MakeVDJs(N, rp, vdn, djn);
            // Write sequences.
            Writer.WriteFasta(result, outputPath + @"\SyntheticSequences.fasta");
            // Write parameters.
            using (StreamWriter sw = File.CreateText(outputPath + @"\SyntheticsParameters.txt"))
            {
                foreach (KeyValuePair<string, RearrangementParameters> kvp in RM.Parameters)
	            {
                    sw.WriteLine(kvp.Key + "\t" + RearrangementParameters.Write(kvp.Value));
                }
            }
            textBox1.Text += "Done. Output written to " + outputPath + "\n.";
        }
        /// <summary>
        /// This will compare two partitions to see how much their decisions agree.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comparePartitionsButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open assignments file. First column is item ID, second is partition 1 assignment, third is partition 2 assignment.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!(bool)dlg.ShowDialog())
                return;
            // Save the output to the same place as the assignments file.
            string outputPath = Directory.GetParent(dlg.FileName).FullName;
            // Read in the assignments file.
            Dictionary<string, string[]> assignments = new Dictionary<string,string[]>();
            Table t = new Table(dlg.FileName);
            for (int i = 0; i < t.NRows; i++)
	        {
		        // Dictionary.Add throws on a repeated item ID, so each item must appear on exactly
		        // one row, with at least three columns.
		        assignments.Add(t.Data[i, 0], new string[] { t.Data[i, 1], t.Data[i, 2] });
	        }
            // In a perfect world, the number of equivalence classes in partition 1 should equal the number of equivalence classes in partition 2.
            Dictionary<string, int>[] equivClasses = new Dictionary<string,int>[2];
            for (int i = 0; i < 2; i++)
            {
                equivClasses[i] = new Dictionary<string,int>();
                foreach (KeyValuePair<string, string[]> assignment in assignments)
                {
                    if (!equivClasses[i].ContainsKey(assignment.Value[i]))
                    {
                        // Each distinct label gets the next dense index in first-seen order, so
                        // the indices of partition i run from 0 to equivClasses[i].Count - 1 and
                        // can address rows or columns of the weight matrix directly.
                        equivClasses[i].Add(assignment.Value[i], equivClasses[i].Count);
                    }
                }
            }
            // Create an empty array of strings for each of the two equivalence class assignments.
            string[][] labelsINT = new string[2][];
            for (int i = 0; i < 2; i++)
            {
                // The array is sized by the item count, which is at least the class count, so
                // every class index fits. Slots past the class count stay null and are never read.
                labelsINT[i] = new string[assignments.Count];
                foreach (KeyValuePair<string, int> pair in equivClasses[i])
                {
                    // There are two maps from the collection into the integers, so we need bijections so that we do not discard any labels.
                    labelsINT[i][pair.Value] = pair.Key;
                }
            }
            // We now build a bipartite graph. The two sides consist of the equivalence classes in the two partitions.
            // Nodes are joined by edges weighted by the number of items shared by the two equivalence classes in each partition.
            int[,] values = new int[equivClasses[0].Count, equivClasses[1].Count];
            foreach (KeyValuePair<string, string[]> assignment in assignments)
            {
                // Each item adds one to the cell for its pair of classes. For example, if items a
                // and b are labelled X and Y in partition 1 and both are labelled Z in partition
                // 2, the cells (X,Z) and (Y,Z) each hold 1. The matrix always sums to the number
                // of items.
                values[equivClasses[0][assignment.Value[0]], equivClasses[1][assignment.Value[1]]]++;
            }
            // Create a munkres solver with the bipartite graph. Configured to solve maximum weight matching.
            Munkres solver = new Munkres(values);
            // Get the result, store it as a tuple (maximum weight, matching)
            Tuple<int, int[]> answer = solver.Run();
            // Print a map from partition 1 to partition 2, with Null if not in partition 2.
            using (StreamWriter output = File.CreateText(outputPath + @"\partitionMap.txt"))
            {
                // Make the first line the total weight of the maximum weight matching.
                output.WriteLine(answer.Item1);
                // The row index i is a partition-1 class index, so each output line maps one
                // partition-1 label to its matched partition-2 label.
                for (int i = 0; i < answer.Item2.Count(); i++)
                {
                    // A negative entry means this partition-1 class was left unmatched. That
                    // happens, for example, when partition 1 has more classes than partition 2.
                    if (answer.Item2[i] > -1)
                    {
                        output.WriteLine(labelsINT[0][i] + "\t" + labelsINT[1][answer.Item2[i]]);
                    }
                    else
                    {
                        output.WriteLine(labelsINT[0][i] + "\tNull");
                    }
                }
            }
        }
        /// <summary>
        /// MDL(block) gives the predicted compression penalty if this block were accurately labeled as a clan.
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        private Double MDL(HashSet<string> block)
        {
            // An empty block costs nothing, so it contributes 0 and never reaches the inferrer or
            // the aligner.
            if (block.Count == 0)
                return 0.0;
            // Compute the approximate clan.
            Double distance = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);
            // The mutation probability from the run info is converted to a distance first, because
            // both the evolution model and Process take distances rather than probabilities.
            KimuraEvolutionModel kimuraModel = new KimuraEvolutionModel(distance, new Double[] { 2.0 });
            UCAInferrer uca = new UCAInferrer(riGlobal, kimuraModel, prior);
            PolynucleotideCollection<char> subclan = new PolynucleotideCollection<char>();
            foreach (string name in block)
            {
                subclan.AddMember(pc[name]);
            }
            // Align block if desired.
            if (subclan.Count > 1 & clustalCheckBox.IsChecked.Value)
            {
	            try
	            {
		            subclan = ClustalWrapper.RunClustalOmega(subclan);
	            }
	            catch
	            {
		            // Any alignment failure is rethrown naming the block, so the caller can tell
		            // which block stopped the aggregation. The original exception is not kept.
		            throw new Exception("ClustalOmega failed on " + subclan.Name);
	            }
            }
            // Compute clan probability.
            uca.Process(subclan, distance, riGlobal.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);
            // Return result.
            return (-uca.MDL);
        }

        #endregion ExperimentalCode

        #region Utilities

        /// <summary>
        /// This function fetches the assignment from a file.
        /// </summary>
        /// <returns>A list of all the sequences in different equivalence classes.</returns>
        private HashSet<HashSet<string>> readAssignment()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open file containing initial assignment to blocks. Cancel to accept default.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!(bool)dlg.ShowDialog())
                return null;
            Table d = new Table(dlg.FileName);
            HashSet<HashSet<string>> decomposition = new HashSet<HashSet<string>>();
            for (int i = 0; i < d.NRows; i++)
            {
                int blockIndex = Int32.Parse(d.Data[i, 1]);
                // Blocks are created up to the row's index, so block indices may appear in the
                // file in any order; an index that no row uses leaves an empty block.
                while (blockIndex > decomposition.Count - 1)
                {
                    decomposition.Add(new HashSet<string>());
                }
                // ElementAt on a HashSet indexes by enumeration order. This relies on the sets
                // coming back in the order they were added.
                decomposition.ElementAt(blockIndex).Add(d.Data[i, 0]);
            }
            return decomposition;
        }

        #endregion Utilities

        #region HighLevelPartitionFunctions

        /// <summary>
        /// This function is a test function for computing partitions on one specified chain. nRegions parameters are assumed uniform.
        /// </summary>
        /// <param name="prepartition_filename">The 0th stage of partition analysis: intersections of equivalence classes.</param>
        /// <param name="pmf_filename">PMFs on false positive probabilities.</param>
        private void computePartition(string prepartition_filename, string pmf_filename)
        {
            // Load in runInfo.
            riGlobal = readRunInfo();

            //Reading file names, creating polynucleotidecollections.

            Table t = new Table(prepartition_filename);

            //Find out the results directory.
            outputPath = Directory.GetParent(prepartition_filename).FullName;

            // We create the results and failed files.
            string outputResults = outputPath;

            // Only the last path segment is compared, and the comparison is exact and
            // case-sensitive. Any input file other than Superclans.txt produces Partition.txt.
            string outputFilename = prepartition_filename.Split('\\').Last();
            
            if (outputFilename == @"Superclans.txt")
            {
                outputResults += @"\Semipartition.txt";
            }
            else
            {
                outputResults += @"\Partition.txt";
            }

            //STEP 1: Prepartition into clans.
            List<PolynucleotideCollection<char>> clans = new List<PolynucleotideCollection<char>>();

            // Add a polynucleotide collection for each distinct label.
            int clanIndex = -1;
            Dictionary<string, int> labels = new Dictionary<string, int>();
            for (int irow = 0; irow < t.NRows; irow++)
            {
                string label = t.Data[irow, 1];
                if (!labels.ContainsKey(label))
                {
                    clanIndex++;
                    clans.Add(new PolynucleotideCollection<char>() { Name = label });
                    // clanIndex is the index of the clan just added, so labels[label] always points at
                    // that label's entry in clans.
                    labels.Add(label, clanIndex);
                }
            }
            // Assign each sequence to its clan.
            for (int irow = 0; irow < t.NRows; irow++)
            {
                string seqName = t.Data[irow, 0];
                string label = t.Data[irow, 1];
                // Every sequence name in the table must exist in pc, or the indexer lookup fails.
                clans[labels[label]].AddMember(pc[seqName]);
            }
            // Read priors, if they exist. If not, there are uniform.
            if (pmf_filename != null)
            {
                prior = PMFOnRearrangementParameters.Read(pmf_filename);
            }
            else
            {
                prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
            }
            // Begin timer.
            timer = new Stopwatch();
            timer.Start();
            {
                int bundle_count = 0;
                using (StreamWriter w = File.CreateText(outputResults))
                {
                    using (StreamWriter failed_writer = File.CreateText(outputPath + @"\failed.txt"))
                    {
                        foreach (PolynucleotideCollection<char> block in clans)
                        {
                            // If the clan has at most one member, there is no need to compute a partition.
                            if (block.Count < 2)
                            {
                                foreach (Polynucleotide<char> seq in block)
                                {
                                    w.WriteLine(seq.Name + "\t" + block.Name);
                                }
                                continue;
                            }
                            // PC is replaced with the current block, because MDL reads its members
                            // through pc. The names list and the aggregator therefore only see
                            // sequences of this block.
                            this.PC = block;
                            List<string> names = new List<string>();
                            foreach (Polynucleotide<char> p in pc)
                            {
                                names.Add(p.Name);
                            }
                            GreedyAggregator<string> aggie = new GreedyAggregator<string>(MDL);
                            List<string> failed = new List<string>();
                            for (int i = 0; i < names.Count; i++)
                            {
                                // Names the aggregator refuses are absent from the results file;
                                // they are listed in failed.txt.
                                if (!aggie.Step(names[i]))
                                {
                                    failed.Add(names[i]);
                                    failed_writer.WriteLine(names[i]);
                                }
                            }
                            List<string>[] table = aggie.ToTable();
                            foreach (List<string> row in table)
                            {
                                // row[0] is the member name and row[1] is its sub-block label. The
                                // label is prefixed with the parent clan name, so sub-blocks from
                                // different clans stay distinct.
                                w.Write(row[0] + "\t" + block.Name + "." + row[1]); // +"." makes it easier to identify among PROGENY CLANS FROM MULTIPLE PARENT CLANS!
                                for (int q = 2; q < row.Count; q++)
                                {
                                    w.Write("\t" + row[q]);
                                }

                                w.WriteLine();
                            }
                            // The file is flushed after each clan, so finished clans are already
                            // on disk if a later clan throws.
                            w.Flush();
                            bundle_count++;
                        }
                    }
                }
                timer.Stop();
            }
        }

        /// <summary>
        /// Inference proceeds in two stages on protein sequences: a preprocessing stage and a partition stage.
        /// </summary>
        /// <param name="filename"></param>
        private void readSemiPartition(string filename)
        {
            // Read in the partition.
            Dictionary<string, List<string>> decomposition = new Dictionary<string, List<string>>();
            Table t = new Table(filename);
            for (int irow = 0; irow < t.NRows; irow++)
            {
                // Column 1 is the block label and column 0 is the member name. Rows with the same
                // label are gathered into one list, in file order.
                if (!decomposition.ContainsKey(t.Data[irow, 1]))
                {
                    decomposition.Add(t.Data[irow, 1], new List<string>());
                }
                decomposition[t.Data[irow, 1]].Add(t.Data[irow, 0]);
            }

            // Aggregate.
            Dictionary<string, List<string>> aggregation = ClanHelper<byte, byte>.Aggregate(decomposition);

            // Dereference.
            using (StreamWriter w = File.CreateText(outputPath + @"\Prepartition.txt"))
            {
                foreach (KeyValuePair<string, List<string>> kvp in aggregation)
                {
                    foreach (string s in kvp.Value)
                    {
                        w.WriteLine(s + "\t" + kvp.Key);
                    }
                }
            }
        }

        /// <summary>
        /// After computing prepartitions for heavy chain and light chain, we use them to infer a heavy chain/light chain semipartition and partition
        /// </summary>
        private void twoChainPartition()
        {
            // Open a file containing a semipartition on each chain.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open file containing the names of all the partition files.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if ((bool)dlg.ShowDialog())
            {
                // The kinship function will write intermediate files. 
                string resultsPath = Directory.GetParent(dlg.FileName).FullName + @"\FinalPartition.txt";
                // We remain agnostic about the species, but the chains need to be specified.
                riGlobal = readRunInfo();
                PartitionBundle pb = new PartitionBundle(riGlobal.Species);
                pb.ReadPartitionBundle(dlg.FileName);

                // Compute a partition separately for each chain, then reconcile the result.
                KinshipInferrer ki = new KinshipInferrer(readRunInfo(), clustalCheckBox.IsChecked.Value, quickTreeCheckBox.IsChecked.Value);
                Semipartition<string> disjointPrepartition = ki.GetPrepartition(pb.HeavyRPPosterior, pb.KappaRPPosterior, pb.LambdaRPPosterior);

                Semipartition<string> disjointSemipartition = ki.PartitionSemipartitionParallel(disjointPrepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, resultsPath);
                Tuple<Semipartition<string>, Partition<string>> t = disjointSemipartition.Decompose();
                Partition<string> disjointPartition = t.Item2;
                // Decompose splits off blocks that share members. Only when some remain are they
                // merged and the second pass run, and the disjoint blocks are joined with the
                // first-pass result.
                if (t.Item1.NumberOfBlocks > 0)
                {
                    Semipartition<string> mergedPrepartition = t.Item1.MergeOverlappingBlocks();
                    disjointSemipartition = ki.PartitionSemipartition(mergedPrepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, resultsPath);
                    t = disjointSemipartition.Decompose();
                    disjointPartition = Partition<string>.Join(disjointPartition, t.Item2);
                }
                using (StreamWriter y = File.CreateText(resultsPath))
                {
                    List<List<string>> table = disjointPartition.ToTable();
                    for (int i = 0; i < table.Count; i++)
                    {
                        if (table[i].Count > 0)
                        {
                            y.Write(table[i][0]);
                        }

                        for (int j = 1; j < table[i].Count; j++)
                        {
                            y.Write("\t" + table[i][j]);
                        }
                        y.WriteLine();
                    }
                }
            }
        }
        private void PerformPartition()
        {
            // Open a file containing a semipartition on each chain.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open file containing the names of all the partition files.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;
            // The kinship function will write intermediate files. 
            string resultsPath = Directory.GetParent(dlg.FileName).FullName + @"\FinalPartition.txt";
            // We remain agnostic about the species, but the chains need to be specified.
            riGlobal = readRunInfo();
            PartitionBundle pb = new PartitionBundle(riGlobal.Species);
            pb.ReadPartitionBundle(dlg.FileName);

            // Compute a partition separately for each chain, then reconcile the result.
            KinshipInferrer ki = new KinshipInferrer(readRunInfo(), clustalCheckBox.IsChecked.Value, quickTreeCheckBox.IsChecked.Value);
            Partition<string> disjointPartition;
            if (pb.CloneType == CloneType.BothChains)
            {
                Semipartition<string> disjointPrepartition = ki.GetPrepartition(pb.HeavyRPPosterior, pb.KappaRPPosterior, pb.LambdaRPPosterior);
                Semipartition<string> disjointSemipartition;
                // Progress.txt is opened in append mode, so stage markers from earlier runs in the
                // same folder accumulate.
                using (StreamWriter sw = File.AppendText(Directory.GetParent(resultsPath).FullName + @"\Progress.txt"))
                {
                    sw.WriteLine("Stage 1");
                    sw.Flush();
                }
                if (parallelCheckBox.IsChecked.Value)
                {
                    disjointSemipartition = ki.PartitionSemipartitionParallel(disjointPrepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, resultsPath);
                }
                else
                {
                    disjointSemipartition = ki.PartitionSemipartition(disjointPrepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, resultsPath);
                }

                Tuple<Semipartition<string>, Partition<string>> t = disjointSemipartition.Decompose();
                disjointPartition = t.Item2;
                // This check has the same role as in the paired branch: a second pass is needed
                // only if overlapping blocks survived the first one.
                if (t.Item1.NumberOfBlocks > 0)
                {
                    Semipartition<string> mergedPrepartition = t.Item1.MergeOverlappingBlocks();
                    using (StreamWriter sw = File.AppendText(Directory.GetParent(resultsPath).FullName + @"\Progress.txt"))
                    {
                        sw.WriteLine("Stage 2");
                        sw.Flush();
                    }
                    disjointSemipartition = ki.PartitionSemipartition(mergedPrepartition, pb.HeavyChains, pb.KappaChains, pb.LambdaChains, pb.HeavyRPPrior, pb.KappaRPPrior, pb.LambdaRPPrior, resultsPath);
                    t = disjointSemipartition.Decompose();
                    disjointPartition = Partition<string>.Join(disjointPartition, t.Item2);
                }
            }
            else
            {
                Semipartition<string> disjointPrepartition = ki.GetPrepartition(pb.RPPosterior);
                using (StreamWriter sw = File.AppendText(Directory.GetParent(resultsPath).FullName + @"\Progress.txt"))
                {
                    sw.WriteLine("Stage 1");
                    sw.Flush();
                }
                Semipartition<string> disjointSemipartition = ki.PartitionSemipartition(disjointPrepartition, pb.Polynucleotides, pb.RPPrior, resultsPath);
                Tuple<Semipartition<string>, Partition<string>> t = disjointSemipartition.Decompose();
                disjointPartition = t.Item2;
                if (t.Item1.NumberOfBlocks > 0)
                {
                    Semipartition<string> mergedPrepartition = t.Item1.MergeOverlappingBlocks();
                    using (StreamWriter sw = File.AppendText(Directory.GetParent(resultsPath).FullName + @"\Progress.txt"))
                    {
                        sw.WriteLine("Stage 2");
                        sw.Flush();
                    }
                    disjointSemipartition = ki.PartitionSemipartition(mergedPrepartition, pb.Polynucleotides, pb.RPPrior, resultsPath);
                    t = disjointSemipartition.Decompose();
                    disjointPartition = Partition<string>.Join(disjointPartition, t.Item2);
                }
            }

            char c;
            // The one-letter prefix marks each output cell with the clone type or chain, so
            // results from different runs can be combined without their names colliding.
            if (pb.CloneType == CloneType.BothChains)
                c = 'P';
            else
            {
                // Any chain type other than heavy or kappa falls through to 'L'.
                if (pb.ChainType == ChainType.Heavy)
                    c = 'H';
                else if (pb.ChainType == ChainType.Kappa)
                    c = 'K';
                else
                    c = 'L';
            }
            using (StreamWriter y = File.CreateText(resultsPath))
            {
                List<List<string>> table = disjointPartition.ToTable();
                for (int i = 0; i < table.Count; i++)
                {
                    // The first cell of a row is written without a separator. Cells from the
                    // second onward are preceded by a tab and, in the PerformPartition output, the
                    // type letter.
                    if (table[i].Count > 0)
                    {
                        y.Write(table[i][0]);
                    }

                    for (int j = 1; j < table[i].Count; j++)
                    {
                        // The prefix goes on cells from index 1 onward only. The first column is
                        // written bare.
                        y.Write("\t" + c + table[i][j]);
                    }
                    y.WriteLine();
                }
            }
        }

        #endregion HighLvelPartitionFunctions

        /// <summary>
        /// This function executes errands after semi-partition inference has been completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void aggegrateButton_Click_1(object sender, RoutedEventArgs e)
        {
            PerformPartition();
        }
        /// <summary>
        /// This function enables the user to preprocess a file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void trimToVJ_Click(object sender, RoutedEventArgs e)
        {
            // Open runInfo to determine chain and species.
            riGlobal = readRunInfo();
            // Select the file.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open FASTA/FASTQ file with IG sequence collection.";
            dlg.Filter = "sequence files|*.fasta;*.fas;*.fastq|all files|*.*";
            // Bail if there is no file selected.
            if (!((bool)dlg.ShowDialog()))
                return;
            // Read the file.
            PolynucleotideCollectionOrdered<char> seqs = Reader.ReadFastaOrdered(dlg.FileName);
            // Save any outputs to the same directory.
            outputPath = Directory.GetParent(dlg.FileName).ToString();
            // We assume that this will only be done on FASTA files. We could do FASTQ also.
            format = SequenceFileFormat.FASTA;

            // Trim the sequences.
            PC = VDJAlignmentTrimmer.TrimToVJ(seqs, riGlobal.Chain);

            // Write to output directory.
            string outFilename = outputPath + @"\" + pc.Name + ".trimmed.fasta";

            // Write the sequences to file.
            MMLib3.Writer.WriteFasta(pc, outFilename);
        }

        /// <summary>
        /// Tests kinship for each pair of sequences in a collection.
        /// </summary>
        private void evaluateKinshipInPairs()
        {
            PC = readPolynucCollection(false);
            if (pc == null)
                return;
            // The run settings are read before the uniform prior is built from their chain.
            riGlobal = readRunInfo();

            // Read the prior. If we cancel, we assume a uniform prior.
            PMFOnRearrangementParameters prior = new PMFOnRearrangementParameters();
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            dlg.Multiselect = false;
            if ((bool)dlg.ShowDialog())
            {
                prior = PMFOnRearrangementParameters.Read(dlg.FileName);
            }
            else // If they chose not to read a file, create a uniform prior.
            {
                prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
            }
            // Read the gene usage data. Identify the MAP reference gene for each test sequence.
            dlg.Title = "Open gene usage file.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;
            string genecallsText = File.ReadAllText(dlg.FileName);
            Dictionary<string, ParsedARMarginals> marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(genecallsText);
            // The prior read here is local and is passed in directly. It shadows the field, which
            // stays unchanged.
            TestKinshipInPairs(this.pc, outputPath + @"\PhyloPairTest.txt", prior, marginals);
        }
        /// <summary>
        /// This function goes through each pair of clan members and determines the V-CDR3 nucleotide identity, J-CDR3 nucleotide identity,
        /// (VCDR3 + JCDR3 - IJ)/(V + J - IJ). (V, J and IJ are, of course, the number of nucleotides in each segment and the number of nucleotides
        /// in the intersection of the two.)
        /// </summary>
        private void compareCDRs3Button_Click(object sender, RoutedEventArgs e)
        {
            string filename = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
            // An empty string means the user cancelled the dialog.
            if (filename == string.Empty)
                return;
            outputPath = Directory.GetParent(filename).ToString();
            ARPPSummaryCollection collection = ARPPSummaryCollection.Read(filename);

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open gene usage file.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;
            string genecallsText = File.ReadAllText(dlg.FileName);
            Dictionary<string, ParsedARMarginals> marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(genecallsText);
            ClanHelper<byte, byte>.CompareCDR3s(collection, marginals, outputPath + @"\CDR3Comparison.txt");
        }
        /// <summary>
        /// This function determines, for each compared pair of sequences, whether they share a metaclan.
        /// </summary>
        private void getCoClansButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open CDR3Comparison.txt";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;
            outputPath = Path.GetDirectoryName(dlg.FileName);
            Table t = new Table(dlg.FileName);
            List<string[]> pairwiseComparisonChart = new List<string[]>();
            // CDR3Comparison.txt has no header row, so every row is a compared pair.
            for (int i = 0; i < t.NRows; i++)
            {
                pairwiseComparisonChart.Add(new string[] { t.Data[i, 0], t.Data[i, 1] });
            }

            dlg.Title = "Open Metaclan file.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;

            t = new Table(dlg.FileName);
            Dictionary<int, List<string>> metaclanHistory = ClanHelper<byte, byte>.ReadMetaclans(t);

            List<string[]> results = ClanHelper<byte, byte>.CoMetaclanal(pairwiseComparisonChart, metaclanHistory);

            using (StreamWriter w = File.CreateText(outputPath + @"\MetaclanSharing.txt"))
            {
                foreach (string[] comparison in results)
                {
                    w.WriteLine(comparison[0] + "\t" + comparison[1] + "\t" + comparison[2]);
                }
            }
        }
        private void getROCButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open classification data file.";
            dlg.Filter = "text files|*.txt|all files|*.*";
            if (!((bool)dlg.ShowDialog()))
                return;
            outputPath = Path.GetDirectoryName(dlg.FileName);
            Table t = new Table(dlg.FileName);
            List<Tuple<double, int>> results = new List<Tuple<double, int>>();
            for (int i = 0; i < t.NRows; i++)
            {
                // Column 1 is the score and column 0 is the class label. This is the reverse of
                // their order in the tuple.
                double probabilityOfComparison = Double.Parse(t.Data[i, 1]);
                Int32 comparisonOverArbitraryThreshold = Int32.Parse(t.Data[i, 0]);
                results.Add(new Tuple<double, int>(probabilityOfComparison, comparisonOverArbitraryThreshold));
            }

            // The curve is evaluated at 10000 thresholds. Each returned row matches the header
            // columns written below.
            List<Double[]> ROCData = ClanHelper<byte, byte>.ComputeROCCurve(results, 10000);
            using (StreamWriter w = File.CreateText(outputPath + @"\ROCData.txt"))
            {
                // Write header. 
                w.WriteLine("theta\ttruePos\ttrueNeg\tfalsePos\tfalseNeg\tErrors\tfpRate\ttpRate");
                foreach (double[] row in ROCData)
                {
                    w.Write(row[0]);
                    for (int j = 1; j < row.Length; j++)
                    {
                        w.Write("\t" + row[j]);
                    }
                    w.WriteLine();
                }
            }
        }
    }
}
