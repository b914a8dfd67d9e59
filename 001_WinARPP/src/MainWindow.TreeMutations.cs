/*
 * Runs file-driven analysis steps from window buttons: each step picks its inputs through
 * open-file dialogs, builds sequence, tree or gene-usage data with the ARPPLib and MMLib3 types,
 * and writes tab-separated or FASTA results next to the inputs. State is shared through window
 * fields: riGlobal from readRunInfo, PC, geneUsage, outputPath, and the textBox1 log that each
 * step appends to. Several steps change the process working directory and then open files by
 * relative names. testCDR3Method writes UCAsCDR3.txt and GeneUsage.txt, which
 * seekUCAKinButon_Click asks for by those names, and seekUCAKinButon_Click writes to the
 * outputPath field, which scrapeErrorLogButton_Click sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using ARPPLib;
using TBKMath;
using MMLib3;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Temporary Code

        /// <summary>
        /// Merges two two-column tables into FinalPartition.txt, written in the semipartition
        /// file's folder. A null argument makes the method ask for that file, and cancelling either
        /// dialog returns before anything is written. Only keys listed in the semipartition reach
        /// the output. For each key, the partition value is used when the partition has that key;
        /// otherwise the semipartition's own second column is used.
        /// </summary>
        private void resolveSemipartitionAndPartition(string semipartition_filename = null, string partition_filename = null)
        {
            if (semipartition_filename == null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Open Semipartition.txt";
                openFileDialog.Filter = "text files|*.txt|all files|*.*";
                // ShowDialog returns a nullable bool, and .Value reads it; a false result means
                // the user cancelled.
                if (!openFileDialog.ShowDialog().Value)
                {
                    return;
                    }
                semipartition_filename = openFileDialog.FileName;
                }
            string outputDir = Path.GetDirectoryName(semipartition_filename);

            // open semipartition file, store as list of string[2]
            var semi = new RaggedTable(semipartition_filename);
            var ssList = new List<String[]>();
            // Only the first two columns of each row are kept, so a row needs at least two cells.
            for (int i = 0; i < semi.NRows; i++)
            {
                ssList.Add(new string[] { semi.Data[i][0] , semi.Data[i][1]});
            }

            if (partition_filename == null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Open Partition.txt";
                openFileDialog.Filter = "text files|*.txt|all files|*.*";
                if (!openFileDialog.ShowDialog().Value)
                {
                    return;
                    }
                partition_filename = openFileDialog.FileName;
                }

            // open partition file, store as dictionary
            var prt = new RaggedTable(partition_filename);
            var prtDict = new Dictionary<string, string>();
            for (int i = 0; i < prt.NRows; i++)
            {
                try
                {
                    // Dictionary.Add throws ArgumentException on a repeated key, so a partition
                    // file that lists one key twice stops the whole merge before any output
                    // exists.
                    prtDict.Add(prt.Data[i][0], prt.Data[i][1]);
                }
                catch (System.ArgumentException e)
                {
                    throw e;
                }
            }

            // by looping over ss list, add items not in the partition into dictionary of "final partition"
            var finalPartition = new Dictionary<string, string>();
            foreach (string[] arr in ssList)
            {
                // The first row for a key wins; later semipartition rows with the same key are
                // ignored.
                if (!finalPartition.ContainsKey(arr[0]))
                {
                    if (prtDict.ContainsKey(arr[0]))
                    {
                        finalPartition.Add(arr[0], prtDict[arr[0]]);
                    }
                    else
                    {
                        finalPartition.Add(arr[0], arr[1]);
                        }
                    }
                }
            using (StreamWriter outfile = File.CreateText(outputDir + "\\FinalPartition.txt"))
            {
                foreach (KeyValuePair<string, string> kv in finalPartition)
                {
                    // Each value gets a "C" prefix, so key s1 with partition value 3 becomes the
                    // line "s1<TAB>C3". Lines follow the dictionary's enumeration order.
                    outfile.WriteLine(kv.Key + "\tC" + kv.Value);
                    }
                }

            this.textBox1.Text += "Final partition complete.\n";
        }
        private void resolvePartitionsButton_Click(object sender, RoutedEventArgs e)
        {
            resolveSemipartitionAndPartition();
        }

        /// <summary>
        /// Returns a Dictionary<string, MutationList>, A Dictionary of MutationLists, indexed by node.
        /// Each mutation list contains a list of the base mutation on the evolutionary path coming into that node.
        /// </summary>
        /// <param name="newick">String containing the topology parsed from PHYLIP output.</param>
        /// <param name="pCol">The sequences containing all the intermediates.</param>
        private Dictionary<string, MutationList> getTreeMutations(String newick, MMLib3.PolynucleotideCollection<char> pCol)
        {
            // Convert polynucleotide char collection to byte collection for TreeBuilder
            var tb = new MMLib3.TreeBuilder<Polynucleotide<byte>>();
            var tree = tb.BuildTree(newick);

            var pbCol = Converter.ToPolynucleotideByteCollection(pCol);
            // Link tree leaves to sequences
            var dict = new Dictionary<string, Polynucleotide<byte>>();
            foreach (Polynucleotide<byte> pb in pbCol)
            {
                // Dictionary.Add throws on a repeated name, so two sequences with the same name
                // stop the method here.
                dict.Add(pb.Name, pb);
            }
            // Decorate pairs tree nodes with the sequences in dict by name; the mutations can only
            // be traced after this step.
            MMLib3.Tree<Polynucleotide<byte>>.Decorate(tree, dict);

            var mutDict = new Dictionary<String, MutationList>();
            // Follow evolutionary path on the tree, recording the details of each mutation
            MMLib3.MutationFinder.GetMutations(tree, mutDict);
            return mutDict;
        }
        /// <summary>
        /// Looks up the mutation list for each clone, and stores them in a Dictionary<string, Dictionary<string, MutationList>>
        /// indexed by clone then heavy/light.
        /// </summary>
        private void getAllTreeMutations()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open any file in the folder containing the clone subfolders.";
            openFileDialog.Filter = "text files|*.txt|any files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            // < Clone< Chain, Mutations>>
            var allCloneHL = new Dictionary<string, Dictionary<string, MutationList>>();

            string workingDirectory = Path.GetDirectoryName(openFileDialog.FileName);
            // Setting the working directory here lets the relative names used later resolve inside
            // this folder. Each clone step enters a subfolder and returns with "..".
            Directory.SetCurrentDirectory(workingDirectory);
            string[] cloneDirs = Directory.GetDirectories(workingDirectory);
            // get just the dir names, not whole path
            List<string> cloneDirNames = new List<string>();
            foreach (var fullname in cloneDirs)
            {
                // Keeps only the last path segment, for example "Clone7" from "...\Clone7". That
                // name is used both to enter the folder relative to workingDirectory and as part
                // of the dictionary key.
                cloneDirNames.Add(fullname.Split(Path.DirectorySeparatorChar).Last());
                }

            // For each Clone Folder, go through heavy and light, writing file for each
            foreach (var cloneDir in cloneDirNames)
            {
                Directory.SetCurrentDirectory(cloneDir);
                string phylipNewick;
                using (StreamReader outtree = File.OpenText("phylogram.outtree"))
                {
                    // Both chains of a clone share this one tree; only the intermediate sequence
                    // file differs per chain.
                    phylipNewick = PhylipWrapper.CleanNewick(outtree.ReadToEnd());
                }

                foreach (String chain in new string[] { "H", "L" })
                {
                    // Assigns the window field PC rather than a local, so the last chain read
                    // stays in PC after this method ends.
                    PC = MMLib3.Reader.ReadFasta("Intermediate" + chain + "CSequences.fasta");
                    var mutList = getTreeMutations(phylipNewick, PC);

                    // Add to All mutations Dictionary
                    allCloneHL.Add(cloneDir + chain, mutList);

                    // Write to individual TreeMutations file
                    using (StreamWriter outfile = File.CreateText(chain + "Mutations.txt"))
                    {
                        foreach (KeyValuePair<string, MutationList> kv in mutList)
                        {
                            outfile.Write(ARPPUtilities.ToString(kv.Key, kv.Value));
                            }
                        }
                    }
                // Returns to the top folder so the next relative folder name and the All* files
                // below resolve there.
                Directory.SetCurrentDirectory("..");
                }
            // Write the allMut dictionary to a file
            using (StreamWriter outfile = File.CreateText("AllMutations.txt"))
            {
                foreach (KeyValuePair<string, Dictionary<string, MutationList>> kv1 in allCloneHL)
                {
                    foreach (KeyValuePair<string, MutationList> kv2 in kv1.Value)
                    {
                        // Each record is labelled with the clone-and-chain key and the node name
                        // separated by a tab, for example "Clone7H<TAB>node".
                        outfile.Write(ARPPUtilities.ToString(kv1.Key + "\t" + kv2.Key, kv2.Value));
                        }
                    }
                }
            using (StreamWriter outfile = File.CreateText("AllMutationsSummary.txt"))
            {
                foreach (KeyValuePair<string, Dictionary<string, MutationList>> kv1 in allCloneHL)
                {
                    foreach (KeyValuePair<string, MutationList> kv2 in kv1.Value)
                    {
                        // One line per node: clone-and-chain key, node name, then the mutation
                        // list's TotalBases, TotalSubstitutions, NucleotidesDeleted and
                        // NucleotidesInserted, tab-separated.
                        outfile.WriteLine(kv1.Key + "\t" + kv2.Key + "\t" + kv2.Value.TotalBases + "\t" + kv2.Value.TotalSubstitutions + "\t" + kv2.Value.NucleotidesDeleted + "\t" + kv2.Value.NucleotidesInserted);
                        }
                    }
                }
            }

        /// <summary>
        /// First runs the whole folder batch, then separately asks for one tree and one
        /// intermediates FASTA and writes Mutations.txt beside that tree. Cancelling the later
        /// dialogs skips only the single-tree part, because the batch has already finished.
        /// </summary>
        private void getTreeMutationsButton_Click(object sender, RoutedEventArgs e)
        {
            getAllTreeMutations();
            textBox1.Text += "Get tree mutations done.\n";

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open newick file containing tree.";
            openFileDialog.Filter = "newick files|*.outtree;*.new|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            string newickFileName = openFileDialog.FileName;
            string treeOutputPath = Path.GetDirectoryName(newickFileName);
            // Trim removes surrounding whitespace and line breaks, so the text passed to
            // getTreeMutations starts and ends with the tree itself.
            string newick = File.ReadAllText(newickFileName).Trim();

            openFileDialog.Title = "Open intermediate sequences file. Must contain a sequence for each node.";
            openFileDialog.Filter = "fasta files|*.fasta|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            var intermediates = MMLib3.Reader.ReadFasta(openFileDialog.FileName);

            var mutDict = getTreeMutations(newick, intermediates);

            using (StreamWriter outfile = File.CreateText(treeOutputPath + "\\Mutations.txt"))
            {
                foreach (KeyValuePair<string, MutationList> kv in mutDict)
                {
                    outfile.Write(ARPPUtilities.ToString(kv.Key, kv.Value));
                    }
                }
            textBox1.Text += "Completed.\n";
            }
        /// <summary>
        /// Reads a tree and a mutation list, passes both to findReversions, and then writes the
        /// mutation dictionary tab-separated beside the tree. The output takes the list file's name
        /// plus "Reversions.txt", so HMutations.txt becomes HMutationsReversions.txt. Cancelling
        /// either dialog writes nothing.
        /// </summary>
        private void getReversionsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open newick file containing tree.";
            openFileDialog.Filter = "newick files|*.outtree;*.new|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            string newickFileName = openFileDialog.FileName;
            string treeOutputPath = Path.GetDirectoryName(newickFileName);
            string newick = File.ReadAllText(newickFileName).Trim();

            TreeBuilder<String> tb = new TreeBuilder<String>();
            // A string-typed tree is enough here, because no sequences are attached; only the
            // topology is passed to findReversions.
            Tree<String> tree = tb.BuildTree(newick);

            openFileDialog.Title = "Open mutation list.";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            string mutationListFileName = openFileDialog.FileName;
            string outputFileName = treeOutputPath + "\\" + Path.GetFileNameWithoutExtension(mutationListFileName) + "Reversions.txt";
            Dictionary<string, MutationList> mutationList = MutationList.FromStringToDictionary(File.ReadAllText(mutationListFileName));

            findReversions(tree, mutationList);

            using (StreamWriter outfile = File.CreateText(outputFileName))
            {
                outfile.Write(MutationList.ToString(mutationList, '\t'));
                }
            }

        /// <summary>
        /// Converts an NTPMF sequence collection to a FASTA of modal sequences from
        /// Converter.GetModalPolynucleotideCharCollection. The output is named after the
        /// collection's Name and written in the input's folder.
        /// </summary>
        private void openNTPMFButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open NTPMF file containing sequence collection.";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            string ntpmf = openFileDialog.FileName;
            string outputPath = Path.GetDirectoryName(ntpmf);
            var dbPolCol = MMLib3.Reader.ReadNTPMF(openFileDialog.FileName);
            var plc = Converter.GetModalPolynucleotideCharCollection(dbPolCol);
            Writer.WriteFasta(plc, outputPath + "\\" + plc.Name + ".fasta");
            textbox_write("Done.\n");
            }
        /// <summary>
        /// All possible clone pairs from the given collection are evaluated for kinship. Results are written to the given file.
        /// </summary>
        public void TestKinshipInPairs(
            PolynucleotideCollection<char> polCol,
            string fileName,
            PMFOnRearrangementParameters prior,
            Dictionary<string, ParsedARMarginals> marginals)
        {
            using (StreamWriter outfile = System.IO.File.CreateText(fileName))
            {
                foreach (Polynucleotide<char> pChar in polCol)
                {
                    PolynucleotideCollection<char> parents = new PolynucleotideCollection<char>();
                    parents.AddMember(pChar);
                    foreach (Polynucleotide<char> kChar in polCol)
                    {
                        // Reaching pChar ends the inner loop, so each clone is paired only with
                        // clones listed before it. That gives every pair once and never a clone
                        // with itself.
                        if (pChar == kChar)
                        {
                            break;
                            }
                        outfile.Write(pChar.Name);
                        outfile.Write("\t" + kChar.Name);

                        Double v = 0.0;
                        // v is the chance that both clones use the same V gene under their
                        // marginals: the sum over shared genes of the product of their
                        // probabilities. For example, {A:0.6, B:0.4} and {A:0.5, C:0.5} give v =
                        // 0.6 × 0.5 = 0.3.
                        foreach (KeyValuePair<string, double> kv1 in marginals[pChar.Name].VMarginals)
                        {
                            if (marginals[kChar.Name].VMarginals.ContainsKey(kv1.Key))
                            {
                                v += marginals[kChar.Name].VMarginals[kv1.Key] * kv1.Value;
                                }
                            }
                        Double j = 0.0;
                        // j is computed the same way over J genes; a gene missing from either side
                        // adds nothing.
                        foreach (KeyValuePair<string, double> kv1 in marginals[pChar.Name].JMarginals)
                        {
                            if (marginals[kChar.Name].JMarginals.ContainsKey(kv1.Key))
                            {
                                j += marginals[kChar.Name].JMarginals[kv1.Key] * kv1.Value;
                                }
                            }

                        // If the clones share no V or no J gene, the pair is recorded as unrelated,
                        // positive infinity as deltaMDL gives, and deltaMDL is skipped.
                        if ((j * v) == 0.0)
                        {
                            outfile.WriteLine("\t" + Double.PositiveInfinity);
                            }
                        else
                        {
                            PolynucleotideCollection<char> son = new PolynucleotideCollection<char>();
                            son.AddMember(kChar);

                            Double value = deltaMDL(parents, son, prior);
                            outfile.WriteLine("\t" + value);
                            }
                        // Flushing after each pair keeps finished lines on disk even if a later
                        // deltaMDL call throws.
                        outfile.Flush();
                        }
                    }
                }
            }
        private void button8_Click_1(object sender, RoutedEventArgs e)
        {
            evaluateKinshipInPairs();
            textbox_write("Done.\n");
            }

        /// <summary>
        /// Retrieves the Amino Acid Scores --> GeneSegmentLibraryCollection.
        /// Outputs them as a FASTA File.
        /// </summary>
        private void aaPosteriorButton_Click(object sender, RoutedEventArgs e)
        {
            riGlobal = readRunInfo();
            var glc = new GeneSegmentLibraryCollection(riGlobal.Chain, riGlobal.Species);
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open RearrangementParameters.txt";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            Table paramTable = new Table(openFileDialog.FileName);
            string outputFile = System.IO.Directory.GetParent(openFileDialog.FileName).FullName + "\\TrueUCAs.fasta";

            ScoreKeeper<RearrangementParameters> rpScoreKeep = RearrangementParameters.FromTable(paramTable);
            PMFOnRearrangementParameters priorPMF = GeneSegmentLibraryBuilder.ComputeUniformPrior(glc.GeneSegmentLibraries);

            AminoAcidScorer aaScorer = new AminoAcidScorer(glc, priorPMF);
            Dictionary<string, double> aaScoreDict = aaScorer.GetAminoAcidScores(rpScoreKeep);

            using (StreamWriter outfile = System.IO.File.CreateText(outputFile))
            {
                int i = 1;
                foreach (KeyValuePair<string, double> kv in aaScoreDict)
                {
                    // The header holds the score with four decimals and a running index from 1; a
                    // score of 0.5 as the first entry gives ">0.5000|1". Entries follow the
                    // dictionary's enumeration order.
                    outfile.WriteLine(">" + kv.Value.ToString("f4") + "|" + i);
                    outfile.WriteLine(kv.Key);
                    i++;
                    }
                }
            }

        private void confirmTitlesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open fasta file with renamed sequences.";
            openFileDialog.Filter = "fasta files|*.fasta|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            var renames = MMLib3.Reader.ReadFasta(openFileDialog.FileName);
            openFileDialog.Title = "Open fasta file with original sequence titles.";
            openFileDialog.Filter = "fasta files|*.fasta|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            var oldTitles = MMLib3.Reader.ReadFasta(openFileDialog.FileName);

            // ToList copies the members first, so renaming entries does not alter the collection
            // while it is being enumerated.
            foreach (var item in oldTitles.Cast<Polynucleotide<char>>().ToList())
            {
                var itemName = item.Name.Split('.')[0];
                oldTitles.Rename(item.Name, itemName);
                }
            int failingNumber = 0;
            int passingNumber = 0;
            var misnamedSequences = new List<string>();
            foreach (var item in renames)
            {
                var itemname = item.Name.Split('S')[0];
                // A renamed sequence with no matching original counts as neither passing nor
                // failing, so the total shown can exceed passed plus failing.
                if (oldTitles.Contains(itemname))
                {
                    // Comparing lengths first keeps the position loop from indexing past the
                    // shorter sequence.
                    if (item.Seq.Length != oldTitles[itemname].Seq.Length)
                    {
                        failingNumber++;
                        misnamedSequences.Add(itemname);
                        continue;
                        }
                    bool matches = true;
                    for (int i = 0; i < item.Seq.Length; i++)
                    {
                        if (item.Seq[i] != oldTitles[itemname].Seq[i])
                        {
                            failingNumber++;
                            misnamedSequences.Add(itemname);
                            matches = false;
                            break;
                            }
                        }
                    if (matches)
                    {
                        passingNumber++;
                        }
                    }
                }

            // The name has no folder, so the file lands in whatever the current working directory
            // is, which earlier steps may have changed.
            using (StreamWriter outfile = File.CreateText("Misnamed Sequences.txt"))
            {
                foreach (var item in misnamedSequences)
                {
                    outfile.WriteLine(item);
                    }
                }
            textBox1.Text += " total number: " + renames.Count + "\n";
            textBox1.Text += " number failing: " + failingNumber + "\n";
            textBox1.Text += " number passed: " + passingNumber + "\n";
            }


        #endregion

        /// <summary>
        /// For every clone subfolder, parses the first heavy-chain posterior PMF and records its
        /// gene-usage marginals. The clone's entry in the combined collection is replaced by the
        /// parsed CDR3 under the name "&lt;folder&gt;UCA_CDR3". The collection is written as
        /// UCAsCDR3.txt and the gene usage as GeneUsage.txt in the parent folder; these are the two
        /// files seekUCAKinButon_Click asks for.
        /// </summary>
        private void testCDR3Method()
        {
            riGlobal = readRunInfo();

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open any file in the clones folder.";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return; /*the method ends here if the user presses cancel.*/
                }

            //setting up populations of clones
            DirectoryInfo directory = Directory.GetParent(openFileDialog.FileName);
            DirectoryInfo[] subDir = directory.GetDirectories();

            GapScores gapScores = new GapScores();
            // Gap scores are natural logs of the run's gap probabilities, so a probability of 1
            // scores 0 and a probability of 0 gives negative infinity.
            gapScores.ContinueDeletionScore = Math.Log(riGlobal.GapProbabilities.ContinueDeletionProbability);
            gapScores.ContinueInsertionScore = Math.Log(riGlobal.GapProbabilities.ContinueInsertionProbability);
            gapScores.OpenDeletionScore = Math.Log(riGlobal.GapProbabilities.OpenDeletionProbability);
            gapScores.OpenInsertionScore = Math.Log(riGlobal.GapProbabilities.OpenInsertionProbability);

            PMFByteJCCompare jccCompare = new PMFByteJCCompare(riGlobal.ProbMutation, gapScores);

            PolynucleotideCollection<double[]> allHCDR3Collection = new PolynucleotideCollection<double[]>();
            Dictionary<String, ARPPSummary> allARSummariesDictionary = new Dictionary<String, ARPPSummary>();
            // Starting a fresh builder means GeneUsage.txt holds only the clones from this run.
            geneUsage = new StringBuilder();

            //looping through all of the clones to extract the PMFS and the marginals
            foreach (DirectoryInfo sub in subDir)
            {

                // Switching into each clone folder lets the relative name PosteriorHCPMFs.txt
                // resolve there. The working directory stays in the last clone folder afterwards.
                Directory.SetCurrentDirectory(sub.FullName);

                PolynucleotideCollection<double[]> heavyPMFs = Reader.ReadNTPMF("PosteriorHCPMFs.txt");
                List<String> cloneKeys = heavyPMFs.GetNames();
                // Only the member at index 0 of GetNames is used; any other PMFs in the file are
                // ignored.
                allHCDR3Collection.AddMember(heavyPMFs[cloneKeys[0]]);

                //Create Parse Engine
                ParseEngine<double[]> pe = new ParseEngine<double[]>(heavyPMFs.MaxLength, ParseController.GeneSegmentLibraries, ChainType.Heavy,
                    riGlobal.ExcThreshold, riGlobal.ExcThreshold, riGlobal.ExcThreshold, jccCompare);


                //Process each sequence and save summaries information
                ParsedARFactors<double[], byte> arFactor = pe.ProcessVDJ(heavyPMFs[cloneKeys[0]], riGlobal.Chain);
                bool isCDR3 = false;
                // isCDR3 is passed as false to GetSummary.
                ARPPSummary ar = ARPPSummary.GetSummary(arFactor, riGlobal.ExcThreshold, isCDR3);
                ar.QueryName = sub.Name + "UCA_CDR3";
                allARSummariesDictionary.Add(ar.QueryName, ar);
                geneUsage.Append(ar.QueryName + "\t" + ClanHelper<byte, byte>.WriteGeneUseageInfo(ar.GeneSegmentMarginals) + "\n");


                //Remove the old one and add the CDR3 region
                allHCDR3Collection.RemoveMember(heavyPMFs[cloneKeys[0]].Name);
                // Removing the full sequence and adding the CDR3 leaves exactly one entry per
                // clone, named after the folder, in the collection written below.
                allHCDR3Collection.AddMember(new Polynucleotide<double[]>(ar.QueryName, arFactor.CDR3));
                }
            Writer.WriteNTPMF(directory.FullName + "\\UCAsCDR3.txt", allHCDR3Collection);

            using (StreamWriter outfile = File.CreateText(directory.FullName + "\\GeneUsage.txt"))
            {
                outfile.Write(geneUsage.ToString());
                }
            textBox1.Text += "Done.\n";
            }
        private void button16_Click(object sender, RoutedEventArgs e)
        {
            testCDR3Method();
            }

        private void seekUCAKinButon_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open the UCAsCDR3.txt file of interest.";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return; /*the method ends here if the user presses cancel.*/
                }
            PolynucleotideCollection<double[]> CDR3List = MMLib3.Reader.ReadNTPMF(openFileDialog.FileName);

            //readMarginals
            OpenFileDialog openFileDialogM = new OpenFileDialog();
            openFileDialogM.Title = "Open the GeneUsage.txt file for the UCAs.";
            openFileDialogM.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialogM.ShowDialog().Value)
            {
                return; /*the method ends here if the user presses cancel.*/
                }
            string geneUsageText = File.ReadAllText(openFileDialogM.FileName);
            Dictionary<string, ParsedARMarginals> marginals = ClanHelper<byte, byte>.ReadMarginalsFromString(geneUsageText);

            //Read Clone Sequence Info
            string fileName = getArppSummaryFileName("Navigate to rearrangement summaries file for queries.");
            // An empty file name is taken as a cancelled choice and ends the method before any
            // output is created.
            if (fileName == string.Empty)
                return;
            List<CloneSequenceInfo> cslist = ClonotypeAssigner.ReadCloneSequenceInfo(fileName);

            //initialize new variables
            double alpha = TBKMath.WPFExtensions.AsDouble(this.alphaBox, .2);
            double muTheta = TBKMath.WPFExtensions.AsDouble(this.muThetaBox, .2);
            using (StreamWriter outfile = File.CreateText(outputPath + "\\" + "CDR3ComparisonUCAs" + ".txt"))
            {
                using (StreamWriter fd = File.CreateText(outputPath + "\\" + "CDR3MutationFrequencies.txt"))
                {
                    foreach (CloneSequenceInfo csiItem in cslist)
                    {
                        bool hasmore = false;
                        int[] hintA = new int[csiItem.CDR3.Seq.Length];
                        // Builds an integer form of the query CDR3, but stops at the first
                        // ambiguous base. Queries with any base of degeneracy other than 1 are
                        // then skipped whole, because hasmore is set.
                        char[] hintC = Converter.ToChars(csiItem.CDR3.Seq);
                        for (int i = 0; i < csiItem.CDR3.Seq.Length; i++)
                        {
                            if (NucleotideChars.Degeneracy(hintC[i]) != 1)
                            {
                                hasmore = true;
                                break;
                                }
                            hintA[i] = Converter.ToInt(hintC[i]);
                            }
                        if (!hasmore)
                        {
                            string v = csiItem.VGene;
                            string j = csiItem.JGene; ;
                            foreach (Polynucleotide<double[]> item in CDR3List)
                            {
                                // Only UCA CDR3s of exactly the query's length are compared, so
                                // CDR3s of other lengths are never tested against each other.
                                if (csiItem.CDR3.Seq.Length == item.Seq.Length)
                                {
                                    double joint = 0.0;
                                    // joint is the UCA's marginal for the query's V gene times its
                                    // marginal for the query's J gene, for example 0.5 × 0.4 =
                                    // 0.2. If either gene is absent from the UCA's marginals,
                                    // joint is 0 and the pair can never pass the .01 threshold.
                                    if (!marginals[item.Name].VMarginals.ContainsKey(v))
                                    {
                                        joint = 0.0;
                                        }
                                    else
                                    {
                                        joint = marginals[item.Name].VMarginals[v];
                                        }

                                    if (!marginals[item.Name].JMarginals.ContainsKey(j))
                                    {
                                        joint = 0.0;
                                        }
                                    else
                                    {
                                        joint = joint * marginals[item.Name].JMarginals[j];
                                        }

                                    double[] pStatistics = CDR3Tester.pStastistic(item.Seq, hintA, csiItem.Mu);
                                    if (pStatistics.Last() < alpha && joint > .01)
                                    {
                                        outfile.WriteLine(csiItem.CDR3.Name + "\t" + item.Name + "\t" + pStatistics.Last() + "\t" + joint);
                                        }
                                    if (pStatistics[0] < muTheta && joint > .01)
                                    {
                                        fd.WriteLine(csiItem.CDR3.Name + "\t" + item.Name + "\t" + pStatistics[0] + "\t" + joint);
                                        }

                                    }


                                }

                            }
                        }
                    }
                }

            textbox_write("Seek kin from UCA finished.\n");
            }

        private void scrapeErrorLogButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Open ErrorLog.txt.";
            openFileDialog.Filter = "text files|*.txt|all files|*.*";
            if (!openFileDialog.ShowDialog().Value)
            {
                return;
                }
            outputPath = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
            List<string> titles = new List<string>();
            using (StreamReader stream_reader = new System.IO.StreamReader(openFileDialog.FileName))
            {
                while (!stream_reader.EndOfStream)
                {
                    String next_line = stream_reader.ReadLine();
                    // The title is taken from five characters after "item", which skips the word
                    // and one separator. A line without "item", such as a second blank line, holds
                    // no title and is passed over.
                    int titleStart = next_line.IndexOf("item") + 5;
                    if (titleStart < 5) continue;
                    titles.Add(next_line.Substring(titleStart));
                    // After a title is taken, reading skips ahead to the next empty line. The rest
                    // of the block is therefore never searched for "item", and each block gives at
                    // most one title.
                    while (next_line.Length > 0 && !stream_reader.EndOfStream)
                    {
                        next_line = stream_reader.ReadLine();
                        }

                    }
                }
            using (StreamWriter outfile = File.CreateText(outputPath + "\\" + "TitlesFromErrorLog" + ".txt"))
            {
                foreach (string curTitle in titles)
                {
                    outfile.WriteLine(curTitle);
                    }
                }
            this.textBox1.Text += "Done. Recovered " + titles.Count + " sequence titles.\n";
            }
        }
    }
