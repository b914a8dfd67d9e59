/*
 * Button handlers for prior probability tables over rearrangement parameters and for sequence-set
 * tasks, mostly driven by file dialogs. Prior tables read from text are split into four text
 * factors, optionally after marginalizing over alleles or genes, and four factor files can be read
 * back and expanded into a full prior using the gene segment libraries for the current chain and
 * species. Pairs of clone summaries with equal CDR3 lengths and compatible assignments are scored,
 * and those above zThreshold are written to ZPairs.txt with an optional kinship test on the full
 * sequences. Most actions write into the shared outputPath field, which many of them reset to the
 * folder of the file just opened, and report progress in textBox1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace WinARPP
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region GUI button methods

        /// <summary>
        /// Reads a prior table, splits it into four factors and writes them as GeneSegmentPMF,
        /// RVOnVPMF, RJOnJPMF and RDOnDPMF text files next to the input, replacing any files of
        /// those names; outputPath is left pointing at that folder for later actions.
        /// </summary>
        private void button7_Click(object sender, RoutedEventArgs e)
        {
            //read in a pmf file, then split into and write 4 factors
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to pmf file.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog().Value == false) return;
            outputPath = System.IO.Directory.GetParent(d.FileName).FullName;
            var pmf = ARPPLib.PMFOnRearrangementParameters.Read(d.FileName);
            // The output files take factors_text[0] to [3] in that order, so the index order
            // returned by WriteFactors decides which text lands in which file.
            var factors = ARPPLib.PMFOnRearrangementParameters.Factorize(pmf);
            var factors_text = ARPPLib.PMFOnRearrangementParameters.WriteFactors(factors);
            using (var output = System.IO.File.CreateText(outputPath + "\\GeneSegmentPMF.txt"))
                output.Write(factors_text[0]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RVOnVPMF.txt"))
                output.Write(factors_text[1]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RJOnJPMF.txt"))
                output.Write(factors_text[2]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RDOnDPMF.txt"))
                output.Write(factors_text[3]);
        }

        /// <summary>
        /// Gathers the members of a clan chosen in ClanRetrieveDialog: their titles come from a
        /// rearrangement summary and their sequences from a FASTA or FASTQ collection, and the user
        /// can stop after the titles and save just those.
        /// </summary>
        private void button8_Click(object sender, RoutedEventArgs e)
        {
            var dSel = new ClanRetrieveDialog();
            var drsel = dSel.ShowDialog();
            if (!drsel.Value) return;
            var clan = dSel.Clan;

            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to RearrangementSummary.txt file.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog().Value == false) return;
            clan.RetrieveNamesFromRearrangementSummary(d.FileName);
            // An empty title list ends the action here, before any sequence file is asked for.
            if (clan.MemberNames.Count == 0)
            {
                textBox1.Text += "No clan members found.\n";
                return;
            }
            // The same open dialog is reused with a new title and filter, so the count of found
            // titles is shown to the user while choosing the collection.
            d.Title = "Found " + clan.MemberNames.Count + " sequence titles.\nNavigate to sequence collection.";
            d.Filter = "sequence files|*.fasta;*.fastq|all files|*.*";
            var d2 = new Microsoft.Win32.SaveFileDialog();
            // Cancelling the collection dialog does not simply abort: it offers to save the titles
            // as plain lines, and Done is reported whether or not that save dialog was confirmed.
            if (!d.ShowDialog().Value)
            {
                if (MessageBox.Show("Do you want to save the list of sequence titles?", "save titles", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    d2.Title = "Save clan member sequence names.";
                    d2.Filter = "text files|*.txt|all files|*.*";
                    if (d2.ShowDialog().Value)
                        System.IO.File.WriteAllLines(d2.FileName, clan.MemberNames);
                    textBox1.Text += "Done.\n";
                }
                else textBox1.Text += "Done.\n";
                return;
            }
            // Reached only when a collection file was chosen; the clan's members are filled from
            // it by title before being written as FASTA.
            clan.RetrieveFromSequenceFile(d.FileName);
            d2 = new Microsoft.Win32.SaveFileDialog();
            d2.Title = "Save clan sequences.";
            d2.Filter = "FASTA files|*.fasta|all files|*.*";
            if (d2.ShowDialog().Value)
                MMLib3.Writer.WriteFasta(clan.Members, d2.FileName);
            textBox1.Text += "Done.\n";
        }

        /// <summary>
        /// Asks for a prior table and hands it to marginalizeOverAlleles; cancelling writes
        /// nothing.
        /// </summary>
        private void marginalizeOverAllelesButton_Click(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to pmf file.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog().Value == false)
                return;
            marginalizeOverAlleles(d.FileName);
        }

        /// <summary>
        /// Follows the same path as button7_Click but sums out alleles before factorizing, and it
        /// writes the same four file names, so running both on one folder leaves only the later
        /// result.
        /// </summary>
        private void marginalizeOverAlleles(string pmf_file_name)
        {
            outputPath = System.IO.Directory.GetParent(pmf_file_name).FullName;
            var pmf = ARPPLib.PMFOnRearrangementParameters.Read(pmf_file_name);
            var pmfm = ARPPLib.PMFOnRearrangementParameters.MarginalizeOverAlleles(pmf);
            var factors = ARPPLib.PMFOnRearrangementParameters.Factorize(pmfm);
            var factors_text = ARPPLib.PMFOnRearrangementParameters.WriteFactors(factors);
            using (var output = System.IO.File.CreateText(outputPath + "\\GeneSegmentPMF.txt"))
                output.Write(factors_text[0]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RVOnVPMF.txt"))
                output.Write(factors_text[1]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RJOnJPMF.txt"))
                output.Write(factors_text[2]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RDOnDPMF.txt"))
                output.Write(factors_text[3]);
            textBox1AppendText("Done.\n");

        }


        /// <summary>
        /// Loads a sequence collection only when none is held yet, then opens the search dialog on
        /// it; a cancelled load leaves pc null and stops here. The dialog gets outputPath as it
        /// currently stands.
        /// </summary>
        private void searchCollectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }
            var dial = new SearchSequenceCollectionDialog(pc, outputPath);
            dial.ShowDialog();
        }

        /// <summary>
        /// Asks for a prior table and passes it to marginalizeOverGenes.
        /// </summary>
        private void marginalizeOverGeneButton_Click(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to pmf file.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog().Value == false)
                return;
            marginalizeOverGenes(d.FileName);
        }

        /// <summary>
        /// Like marginalizeOverAlleles but sums out genes and writes files with an OverGenes
        /// suffix; these are the V, J and D factor files that demarginalizeButtonClick asks for by
        /// name.
        /// </summary>
        private void marginalizeOverGenes(string pmf_filename)
        {
            outputPath = System.IO.Directory.GetParent(pmf_filename).FullName;
            var pmf = ARPPLib.PMFOnRearrangementParameters.Read(pmf_filename);
            var pmfm = ARPPLib.PMFOnRearrangementParameters.MarginalizeOverGenes(pmf);
            var factors = ARPPLib.PMFOnRearrangementParameters.Factorize(pmfm);
            var factors_text = ARPPLib.PMFOnRearrangementParameters.WriteFactors(factors);
            using (var output = System.IO.File.CreateText(outputPath + "\\GeneSegmentPMFOverGenes.txt"))
                output.Write(factors_text[0]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RVOnVPMFOverGenes.txt"))
                output.Write(factors_text[1]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RJOnJPMFOverGenes.txt"))
                output.Write(factors_text[2]);
            using (var output = System.IO.File.CreateText(outputPath + "\\RDOnDPMFOverGenes.txt"))
                output.Write(factors_text[3]);
            textBox1AppendText("Done.\n");

        }

        /// <summary>
        /// Compares every unordered pair within one set of clone summaries once (j starts after i),
        /// so n summaries give n(n-1)/2 comparisons; 4 summaries give 6. Pairs whose CDR3 lengths
        /// differ or whose assignments are incompatible are skipped before any score is computed.
        /// </summary>
        private void ZPairsOneCollection(List<ARPPLib.CloneSequenceInfo> queries, MMLib3.PolynucleotideCollection<char> sequences, ARPPLib.PMFOnRearrangementParameters prior)
        {
            // ZPairs.txt is created anew on each run, replacing earlier results in outputPath.
            using (var output = System.IO.File.CreateText(outputPath + "\\ZPairs.txt"))
            {
                for (int i = 0; i < queries.Count; i++)
                {
                    for (int j = i + 1; j < queries.Count; j++)
                    {
                        if (queries[i].CDR3.Seq.Length != queries[j].CDR3.Seq.Length || !ARPPLib.Clonotype.AreCompatible(queries[i], queries[j])) continue;
                        // Combines the two per-sequence rates: with Mu 0.1 and 0.2 this gives 0.1
                        // + 0.2 - 4*0.1*0.2/3 = 0.3 - 0.0267 ≈ 0.273, a little below the plain sum
                        // because of the product term.
                        var mu_pair = queries[i].Mu + queries[j].Mu - 4.0 * queries[i].Mu * queries[j].Mu / 3.0;
                        var z = ARPPLib.Bayeserizer.Z(queries[i].CDR3.Seq, queries[j].CDR3.Seq, mu_pair);
                        // Only pairs scoring strictly above zThreshold are written; a row holds
                        // the two CDR3 names and the score, then the kinship test result, or NaN
                        // when testing is off.
                        if (z > zThreshold)
                        {
                            output.Write(queries[i].CDR3.Name + "\t" + queries[j].CDR3.Name + "\t" + z);

                            if (doTest)
                            {
                                // The kinship test works on the full sequences, looked up by the
                                // CDR3 names, so every name in the summaries has to be present in
                                // the collection.
                                MMLib3.Polynucleotide<char> s1 = sequences[queries[i].CDR3.Name];
                                MMLib3.Polynucleotide<char> s2 = sequences[queries[j].CDR3.Name];
                                // Sequences of unequal length are aligned with Clustal Omega
                                // first, and the aligned copies are fetched back by name so the
                                // test compares aligned columns; this local pc hides the field of
                                // the same name.
                                if (s1.Seq.Length != s2.Seq.Length)
                                {
                                    var pc = new MMLib3.PolynucleotideCollection<char>(new List<MMLib3.Polynucleotide<char>>() { s1, s2 });
                                    pc = MMLib3.ClustalWrapper.RunClustalOmega(pc);
                                    s1 = pc[s1.Name];
                                    s2 = pc[s2.Name];
                                }
                                var t = testKinship(s1, s2, prior);
                                output.WriteLine("\t" + t);
                            }
                            else
                                output.WriteLine("\tNaN");
                        }

                        // Flushed after every pair, including skipped ones, so partial results are
                        // already on disk if a later comparison throws.
                        output.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Compares each query against each target as an ordered cross product, skipping pairs with
        /// unequal CDR3 lengths, incompatible assignments or the same CDR3 name; rows put two tabs
        /// between the names and otherwise match ZPairsOneCollection.
        /// </summary>
        private void zPairs(List<ARPPLib.CloneSequenceInfo> queries, List<ARPPLib.CloneSequenceInfo> targets, MMLib3.PolynucleotideCollection<char> pc1, MMLib3.PolynucleotideCollection<char> pc2,  ARPPLib.PMFOnRearrangementParameters prior)
        {
            using (var output = System.IO.File.CreateText(outputPath + "\\ZPairs.txt"))
            {
                foreach (var query in queries)
                {
                    foreach (var target in targets)
                    {
                        if (target.CDR3.Seq.Length != query.CDR3.Seq.Length || !ARPPLib.Clonotype.AreCompatible(query, target) || target.CDR3.Name == query.CDR3.Name) continue;
                        var mu_pair = query.Mu + target.Mu - 4.0 * query.Mu * target.Mu / 3.0;
                        var z = ARPPLib.Bayeserizer.Z(query.CDR3.Seq, target.CDR3.Seq, mu_pair);
                        if (z > zThreshold)
                        {
                            output.Write(query.CDR3.Name + "\t\t" + target.CDR3.Name + "\t" + z);

                            if (doTest)
                            {
                                // The query sequence is looked up in the pc field and the target
                                // in pc2.
                                var s1 = this.pc[query.CDR3.Name];
                                var s2 = pc2[target.CDR3.Name];
                                if (s1.Seq.Length != s2.Seq.Length)
                                {
                                    var pc = new MMLib3.PolynucleotideCollection<char>(new List<MMLib3.Polynucleotide<char>>() { s1, s2 });
                                    pc = MMLib3.ClustalWrapper.RunClustalOmega(pc);
                                    s1 = pc[s1.Name];
                                    s2 = pc[s2.Name];
                                }
                                var t = testKinship(s1, s2, prior);
                                output.WriteLine("\t" + t);
                            }
                            else
                                output.WriteLine("\tNaN");
                        }

                        output.Flush();
                    }
                }
            }
            textBox1.Text += "Done.\n";
        }

        /// <summary>
        /// Reads run info, a rearrangement summary, the sequences and a prior, then scores pairs
        /// within that one summary into ZPairs.txt.
        /// </summary>
        private void zPairsButton_Click(object sender, RoutedEventArgs e)
        {
            riGlobal = readRunInfo();
            var ncol = 1;
            var summaryFile = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
            // An empty name from the summary dialog means cancel and stops the action.
            if (summaryFile.Length == 0) return;
            var sinfo1 = ARPPLib.ClonotypeAssigner.ReadCloneSequenceInfo(summaryFile);
            // The pc field and the PC property are both set to the collection that was read.
            // Cancelling the sequence dialog stops the action when kinship is tested, since the
            // test reads the sequences; otherwise pc stays null and is not used.
            pc = readPolynucCollection(false);
            if (pc == null && doTest) return;
            PC = pc;
            var p = new ARPPLib.PMFOnRearrangementParameters();
            // Cancelling the prior dialog is not an abort: a uniform prior over the parsed gene
            // segment libraries is used instead.
            var dp = new Microsoft.Win32.OpenFileDialog();
            dp.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
            dp.Filter = "text files|*.txt|all files|*.*";
            if (dp.ShowDialog().Value)
                p = ARPPLib.PMFOnRearrangementParameters.Read(dp.FileName);
            else
                p = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);

            if (ncol == 1)
            {
                ZPairsOneCollection(sinfo1, pc, p);
            }
            else
            {
                summaryFile = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
                if (summaryFile.Length == 0) return;
                var sinfo2 = ARPPLib.ClonotypeAssigner.ReadCloneSequenceInfo(summaryFile);
                var pc2 = readPolynucCollection(false);
                if (pc2 == null) return;
                zPairs(sinfo1, sinfo2, pc, pc2, p);
            }

            // Done is reported here, since ZPairsOneCollection does not report it itself.
            textBox1.Text += "Done.\n";
           
        }

        private void setsCheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void setsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Collects four file names with one reused dialog, in a fixed order: the gene segment
        /// factor, then the V, J and D factors; cancelling any of them stops before anything is
        /// read.
        /// </summary>
        private void demarginalizeButtonClick(object sender, RoutedEventArgs e)
        {
            var factors = new ARPPLib.PMFOnRearrangementParameters();
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Open factorized PMF for Gene Segments marginalized over alleles.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog() == false) return;
            var fpmf_file = d.FileName;
            d.Title = "Open RVOnVPMFOverGenes.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog() == false) return;
            var RVOnVPMF_file = d.FileName;
            d.Title = "Open RJOnJPMFOverGenes.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog() == false) return;
            var RJOnJPMF_file = d.FileName;
            d.Title = "Open RDOnDPMFOverGenes.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog() == false) return;
            var RDOnDPMF_file = d.FileName;
            demarginalize(fpmf_file, RVOnVPMF_file, RJOnJPMF_file, RDOnDPMF_file);
        }

        /// <summary>
        /// Rebuilds a factors object from the four tables and expands it into a full prior written
        /// as DemarginalizedPrior.txt in the folder of the first file.
        /// </summary>
        private void demarginalize(string fpmf_file, string RVOnVPMF_file, string RJOnJPMF_file, string RDOnDPMF_file)
        {
            var factors = new ARPPLib.PMFOnRearrangementParameters();
            outputPath = System.IO.Directory.GetParent(fpmf_file).FullName;
            factors.VPMF = new Dictionary<string, double>();
            factors.JPMF = new Dictionary<string, double>();
            factors.DPMF = new Dictionary<string, double>();
            var table = new TBKMath.Table(fpmf_file);
            for (int i = 0; i < table.NRows; i++)
            {
                // Rows are sorted by the fourth character of the segment name: V, J or D sends the
                // row to that segment's table and any other letter drops it. A name under four
                // characters throws, and a name repeated within the file throws on Add.
                if (table.Data[i, 0][3] == 'V')
                    factors.VPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
                else if (table.Data[i, 0][3] == 'J')
                    factors.JPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
                else if (table.Data[i, 0][3] == 'D')
                    factors.DPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
            }
            table = new TBKMath.Table(RVOnVPMF_file);
            factors.RVonVPMF = new Dictionary<string, Dictionary<int, double>>();
            // Each row is a segment name, an integer and a probability; rows are grouped by name
            // into one inner table per segment, and a repeated name and integer pair throws on
            // Add.
            for (int i = 0; i < table.NRows; i++)
            {
                if (!factors.RVonVPMF.ContainsKey(table.Data[i, 0]))
                    factors.RVonVPMF.Add(table.Data[i, 0], new Dictionary<int, double>());
                factors.RVonVPMF[table.Data[i, 0]].Add(int.Parse(table.Data[i, 1]), double.Parse(table.Data[i, 2]));
            }
            table = new TBKMath.Table(RJOnJPMF_file);
            factors.RJonJPMF = new Dictionary<string, Dictionary<int, double>>();
            for (int i = 0; i < table.NRows; i++)
            {
                if (!factors.RJonJPMF.ContainsKey(table.Data[i, 0]))
                    factors.RJonJPMF.Add(table.Data[i, 0], new Dictionary<int, double>());
                factors.RJonJPMF[table.Data[i, 0]].Add(int.Parse(table.Data[i, 1]), double.Parse(table.Data[i, 2]));
            }
            table = new TBKMath.Table(RDOnDPMF_file);
            factors.RDonDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
            // D rows carry two integers before the probability, giving a table nested two deep:
            // name, then the first integer, then the second. Rows (X, 2, 0, 0.5) and (X, 2, 1,
            // 0.5) both land under X and then 2.
            for (int i = 0; i < table.NRows; i++)
            {
                if (!factors.RDonDPMF.ContainsKey(table.Data[i, 0]))
                    factors.RDonDPMF.Add(table.Data[i, 0], new Dictionary<int, Dictionary<int, double>>());
                var l = int.Parse(table.Data[i, 1]);
                if (!factors.RDonDPMF[table.Data[i, 0]].ContainsKey(l))
                    factors.RDonDPMF[table.Data[i, 0]].Add(l, new Dictionary<int, double>());
                factors.RDonDPMF[table.Data[i, 0]][l].Add(int.Parse(table.Data[i, 2]), double.Parse(table.Data[i, 3]));
            }
            // Calls the overload below, which also reads the run info.
            var pmf= demarginalize(factors);
            using (var output = System.IO.File.CreateText(outputPath + "\\DemarginalizedPrior.txt"))
                output.Write(ARPPLib.PMFOnRearrangementParameters.Write(pmf));
            textBox1AppendText("Done.\n");
        }

        /// <summary>
        /// Builds gene segment libraries for the chain and species in the run info and has them
        /// combined with the factors into a full prior; riGlobal is refreshed as a side effect.
        /// </summary>
        private ARPPLib.PMFOnRearrangementParameters demarginalize(ARPPLib.PMFOnRearrangementParameters factors)
        {
            riGlobal = readRunInfo();
            var GSLCollection = new ARPPLib.GeneSegmentLibraryCollection(riGlobal.Chain, riGlobal.Species, false);
            var mcpmf = new ARPPLib.PMFOnRearrangementParameters();
            mcpmf = ARPPLib.GeneSegmentLibraryBuilder.ComputePrior(GSLCollection.GeneSegmentLibraries, factors);
            return mcpmf;
        }

        /// <summary>
        /// Fills the three gene tables of pmf from one text table by the same fourth-character rule
        /// used in demarginalize, replacing whatever tables pmf held before.
        /// </summary>
        private static void ReadGenePMFs(string filename, ARPPLib.PMFOnRearrangementParameters pmf)
        {
            pmf.VPMF = new Dictionary<string, double>();
            pmf.JPMF = new Dictionary<string, double>();
            pmf.DPMF = new Dictionary<string, double>();
            var table = new TBKMath.Table(filename);
            for (int i = 0; i < table.NRows; i++)
            {
                if (table.Data[i, 0][3] == 'V')
                    pmf.VPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
                else if (table.Data[i, 0][3] == 'J')
                    pmf.JPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
                else if (table.Data[i, 0][3] == 'D')
                    pmf.DPMF.Add(table.Data[i, 0], double.Parse(table.Data[i, 1]));
            }
        }

        /// <summary>
        /// Extracts the sequences whose titles are listed in the first column of a text table and
        /// saves them as FASTA, listing titles that were not matched in SequencesNotFound.txt.
        /// </summary>
        private void retrieveSequencesButton_Click(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to file with list of sequence titles.";
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog().Value == false) return;
            var fname = System.IO.Path.GetFileNameWithoutExtension(d.FileName);
            var table = new TBKMath.Table(d.FileName);
            d = new Microsoft.Win32.OpenFileDialog();
            d.Title = "Navigate to fasta/fastq file containing the sequences themselves.";
            d.Filter = "fasta/fastq files|*.fasta;*.fas;*.fastq|all files|*.*";
            if (d.ShowDialog().Value == false) return;
            outputPath = System.IO.Directory.GetParent(d.FileName).ToString();

            // Only an exact lowercase .fastq extension selects the FASTQ reader; every other file
            // is read as FASTA.
            if (System.IO.Path.GetExtension(d.FileName) == ".fastq")
                PC = MMLib3.Reader.ReadFastq(d.FileName);
            else
                PC = MMLib3.Reader.ReadFasta(d.FileName, false);

            // Names are made safe before lookup, so with this box checked the titles in the list
            // must match the altered names.
            if (safeNamesCheckBox.IsChecked.Value)
                MakeSafeForNodeName(pc);

            // Lookups go through the pc field. A title is taken only the first time; a repeat
            // lands in notfound along with missing titles. With rows A, B, A, C and C absent, two
            // sequences are kept, A and C go to the not-found file, and the message reads 2/4.
            var subset = new MMLib3.PolynucleotideCollection<char>();
            var notfound = new List<string>();
            var nfound = 0;
            for (int i = 0; i < table.NRows; i++)
            {
                if (pc.Contains(table.Data[i, 0]) && (!subset.Contains(table.Data[i, 0])))
                {
                    subset.AddMember(pc[table.Data[i, 0]]);
                    ++nfound;
                }
                else notfound.Add(table.Data[i, 0]);
            }
            // When nothing matched, nothing is saved and no not-found list is written.
            if (subset.Count == 0)
            {
                textBox1.Text += "No sequences found matching titles provided.\n";
                return;
            }
            var ds = new Microsoft.Win32.SaveFileDialog();
            ds.Title = "Save sequence set.";
            ds.Filter = "Fasta files|*.fasta";
            ds.FileName = outputPath + "\\" + fname + ".fasta";
            // Cancelling the save also skips writing the not-found list.
            if (ds.ShowDialog().Value == false) return;
            MMLib3.Writer.WriteFasta(subset, ds.FileName);
            if (notfound.Count > 0)
            {
                using (var output = System.IO.File.CreateText(outputPath + "\\" + "SequencesNotFound.txt"))
                {
                    foreach (var l in notfound)
                        output.WriteLine(l);
                }
            }

            textBox1.Text += "Done. " + nfound + "/" + table.NRows + " sequences found.\n";
        }

        /// <summary>
        /// Runs one of three analyses chosen by radio buttons: clonotype assignment from a summary
        /// or, on a sequence collection, rearrangement-parameter kinship analysis or phylogenetic
        /// clone assignment.
        /// </summary>
        private void startAnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            var summaryFile = "";
            if (zRadioButton.IsChecked.Value)
            {
                summaryFile = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
                if (summaryFile == string.Empty) return;
                // The clonotype branch writes its results into the folder of the summary.
                outputPath = System.IO.Directory.GetParent(summaryFile).ToString();
                ca = new ARPPLib.ClonotypeAssigner();
                ca.ReadSummary(summaryFile);
                ca.MakeAssignments();
                ca.Write(outputPath);
            }
            else // do Rp or phylogenetic analysis
            {
                riGlobal = readRunInfo();
                //get sequences
                var pc = readPolynucCollection(false);
                if (pc == null) return;
                // With neither prior option checked, the prior field keeps whatever an earlier run
                // left in it.
                if (readPriorButton.IsChecked.Value)
                {
                    var d1 = new Microsoft.Win32.OpenFileDialog();
                    d1.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
                    d1.Filter = "text files|*.txt|all files|*.*";
                    if (d1.ShowDialog().Value)
                    {
                        prior = ARPPLib.PMFOnRearrangementParameters.Read(d1.FileName);
                        textBox2.Text = System.IO.Path.GetFileNameWithoutExtension(d1.FileName);
                    }
                    else
                    {
                        prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                        textBox2.Text = "Uniform";
                    }
                    // Set here once the read option has supplied a prior, whether loaded from file
                    // or uniform.
                    currentPriorButton.IsEnabled = true;
                }
                else if (flatPriorButton.IsChecked.Value)
                {
                    prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                    textBox2.Text = "Uniform";
                }
                if (rpRadioButton.IsChecked.Value)
                {
                    // The two texts are written in reverse index order: r[1] is the kinship
                    // analysis and r[0] the clone assignments. outputPath is not set in this
                    // branch, so the files go where it last pointed, prefixed with the
                    // collection's name.
                    var r = compareRearrangPars(pc, prior);
                    using (var output = System.IO.File.CreateText(outputPath + "\\" + pc.Name + "KinshipAnalysis.txt"))
                        output.Write(r[1]);
                    using (var output = System.IO.File.CreateText(outputPath + "\\" + pc.Name + "CloneAssignmentsFromKinshipAnalysis.txt"))
                        output.Write(r[0]);
                }
                else if (phyRadioButton.IsChecked.Value)
                {
                    assignClonesUsingPhylogenetics(pc, prior);
                }

            }
            textBox1.Text += "Done.\n" + "Output written to " + outputPath + "\n";
        }

        #endregion
    }
}
