/*
 * Runs UCA inference and clone or clan grouping for the main window. Collections are read through
 * file dialogs and, where requested, aligned with Clustal Omega. They are then handed to a
 * UCAInferrer built on a Kimura model whose rate comes from the run's mutation probability, and
 * the results go to FASTA, PMF, parameter, tree and tab-separated text files. The methods share
 * window state rather than passing it: riGlobal, pc and PC, prior, outputPath, outPath, mFreq,
 * fileManager and exception_writer are read and overwritten across calls. So readRunInfo must have
 * filled riGlobal before deltaMDL or the sibling overload of getUCA runs, and outPath must point
 * at a directory before getUCA writes posterior files. The remaining handlers translate, rename,
 * trim and bulk-process collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using MMLib3;
using ARPPLib;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Troschuetz.Random;
using TBKMath;
using System.Runtime.ExceptionServices;


namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Tests whether two collections are better described as one group. It infers on pc1, then
        /// on pc2, then on their union, and returns MDL(union) minus (MDL(pc1) + MDL(pc2)). For
        /// example, mdl1 = 100, mdl2 = 80 and mdl12 = 170 give -10, so a negative value means the
        /// single joint description is shorter than the two separate ones.
        /// </summary>
        private double deltaMDL(PolynucleotideCollection<char> pc1, PolynucleotideCollection<char> pc2, PMFOnRearrangementParameters prior)
        {

            // The same converted distance is used twice: as the Kimura model's parameter and as
            // the argument to every Process call below.
            double p_mutation = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);

            KimuraEvolutionModel km = new KimuraEvolutionModel(p_mutation, new double[] { 2.0 });

            // One inferrer is reused for all three runs, so each MDL is read right after its own
            // Process call, before the next run.
            UCAInferrer uca_inferrer = new UCAInferrer(riGlobal, km, prior, null);


            uca_inferrer.Process(pc1, p_mutation, riGlobal.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);
            double mdl1 = uca_inferrer.MDL;
            // An infinite MDL for either single collection returns at once, before the union is
            // built or aligned.
            if (double.IsPositiveInfinity(mdl1))
                return double.PositiveInfinity;

            uca_inferrer.Process(pc2, p_mutation, riGlobal.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);
            double mdl2 = uca_inferrer.MDL;
            if (double.IsPositiveInfinity(mdl2))
                return double.PositiveInfinity;


            // The union holds the members of pc1 followed by those of pc2.
            PolynucleotideCollection<char> combined_pc = new PolynucleotideCollection<char>();

            foreach (var p in pc1)
            {
                combined_pc.AddMember(p);
            }
            foreach (var p in pc2)
            {
                combined_pc.AddMember(p);
            }

            // The union is realigned only when its members differ in length, as happens when pc1
            // and pc2 were aligned separately to different widths.
            if (combined_pc.HasUniformLength() == false)
                combined_pc = ClustalWrapper.RunClustalOmega(combined_pc);



            uca_inferrer.Process(combined_pc, p_mutation, riGlobal.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);
            double mdl12 = uca_inferrer.MDL;

            // mdl12 is not checked for infinity, so an infinite joint MDL gives a positive
            // infinite result.
            double delta_mdl = mdl12 - (mdl1 + mdl2);

            return delta_mdl;

        }

        /// <summary>
        /// Sibling overload that always uses riGlobal and returns the value of ProcessSimple
        /// directly, called with fixed flags true and false, instead of reading the inferrer's MDL
        /// property.
        /// </summary>
        private double getUCA(PolynucleotideCollection<char> siblings, PMFOnRearrangementParameters prior)
        {
            double p_mutation = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);

            KimuraEvolutionModel km = new KimuraEvolutionModel(p_mutation, new double[] { 2.0 });

            UCAInferrer uca_inferrer = new UCAInferrer(riGlobal, km, prior, null);

            var mdl = uca_inferrer.ProcessSimple(siblings, p_mutation, true, false);

            return mdl;
        }



        /// <summary>
        /// Main inference entry for a packet. It uses pp.RI rather than riGlobal and passes prior
        /// and prior2 to the inferrer in that order. Paired chains run one joint Process on heavy
        /// and light collections, and single chains run on pp.Query. Files are written only when
        /// filename is non-empty: parameters go to filename, while sequences, PMFs and the tree go
        /// under the outPath field. The MDL is returned.
        /// </summary>
        private double getUCA(ProcessingPacket pp, PMFOnRearrangementParameters prior, PMFOnRearrangementParameters prior2 = null, String filename = "")
        {
            double p_mutation = JCEvolutionModel.ProbabilityToDistance(pp.RI.ProbMutation);

            KimuraEvolutionModel km = new KimuraEvolutionModel(p_mutation, new double[] { 2.0 });

            UCAInferrer uca_inferrer = new UCAInferrer(pp.RI, km, prior, prior2);


            if (pp.CT == CloneType.BothChains)
            {
                // For paired clones pp.RI.Chain names the light-chain type, so Heavy here means no
                // light library was chosen; the user is told and NaN is returned without
                // inference.
                if (pp.RI.Chain == ChainType.Heavy)
                {
                    MessageBox.Show("Please select kappa or lambda for the light chain library and retry.");
                    return double.NaN;
                }
                uca_inferrer.Process(pp.HeavyChains, pp.LightChains, p_mutation, pp.RI.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);
                if (filename != String.Empty)
                {
                    // Heavy outputs are keyed by ChainType.Heavy, and light outputs by the run's
                    // light-chain type taken from pp.RI.Chain.
                    uca_inferrer.WritePosteriorSequences(outPath.FullName + "\\IntermediateHCSequences.fasta", ChainType.Heavy);
                    uca_inferrer.WritePosteriorPMFs(outPath.FullName + "\\PosteriorHCPMFs.txt", ChainType.Heavy);
                    uca_inferrer.WritePosteriorSequences(outPath.FullName + "\\IntermediateLCSequences.fasta", pp.RI.Chain);
                    uca_inferrer.WritePosteriorPMFs(outPath.FullName + "\\PosteriorLCPMFs.txt", pp.RI.Chain);
                    uca_inferrer.WriteParameters(filename);
                    uca_inferrer.WriteTree(outPath.FullName + "\\phylogram.outtree");
                }
            }
            else if (pp.CT == CloneType.SingleChain)
            {
                uca_inferrer.Process(pp.Query, p_mutation, pp.RI.FlattenedLibraries, quickTreeCheckBox.IsChecked.Value);

                // mFreq is set only in the single-chain branch, from the node posteriors that
                // match the run's chain.
                if (pp.RI.Chain == ChainType.Heavy)
                    mFreq = uca_inferrer.GetMutationFrequencies(uca_inferrer.HNodePosteriors);
                else
                    mFreq = uca_inferrer.GetMutationFrequencies(uca_inferrer.LNodePosteriors);



                // The tree file name is fixed, so repeated runs into the same outPath overwrite
                // it.
                if (filename != String.Empty)
                {
                    uca_inferrer.WritePosteriorSequences(outPath.FullName + "\\IntermediateSequences.fasta", pp.RI.Chain);
                    uca_inferrer.WritePosteriorPMFs(outPath.FullName + "\\PosteriorPMFs.txt", pp.RI.Chain);
                    uca_inferrer.WriteParameters(filename);
                    uca_inferrer.WriteTree(outPath.FullName + "\\phylogram.outtree");
                }
            }

            return uca_inferrer.MDL;
        }

        /// <summary>
        /// Runs paired UCA inference for every lineage in a partition file. After a header row,
        /// each partition row holds heavy ID, light ID, light type and lineage ID in columns 0 to
        /// 3. A second table lists, in column 0 of rows 0 to 5, the heavy, kappa and lambda
        /// libraries and the heavy, kappa and lambda prior PMFs, with "NULL" marking an absent
        /// entry. Each lineage with at least two pairs gets its own directory under the partition
        /// file's folder.
        /// </summary>
        private void getUCAsFromPartition(CloneType ct)
        {

            // This packet's RI is reassigned a light-chain type per lineage below.
            ProcessingPacket pp = new ProcessingPacket() { RI = readRunInfo() };

            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Open the partition assignment file.";
            dialog.Filter = "text files|*.txt|all files|*.*";


            if (dialog.ShowDialog() == false)
            {
                textBox1.Text += "Action cancelled by user.\n";
                return;
            }


            // lineages maps a lineage ID to its rows as three-string arrays; chain_types records
            // the light-chain type for each lineage.
            var lineages = new Dictionary<String, List<String[]>>();
            var chain_types = new Dictionary<String, ChainType>();
            Table partition = new Table(dialog.FileName);
            if (ct == CloneType.BothChains)
            {
                // Row 0 is treated as a header and skipped.
                for (int i = 1; i < partition.NRows; i++)
                {
                    if (!lineages.ContainsKey(partition.Data[i, 3]))
                        lineages.Add(partition.Data[i, 3], new List<string[]>());
                    lineages[partition.Data[i, 3]].Add(new String[3]);
                    for (int j = 0; j < 3; j++)
                    {
                        lineages[partition.Data[i, 3]].Last()[j] = partition.Data[i, j];
                    }
                    // The first row of a lineage fixes its type, and any value other than "kappa"
                    // maps to Lambda.
                    if (!chain_types.ContainsKey(partition.Data[i, 3]))
                        chain_types.Add(partition.Data[i, 3], partition.Data[i, 2] == "kappa" ? ChainType.Kappa : ChainType.Lambda);
                }

                foreach (var dictionary_entry in lineages)
                {
                    foreach (var pair in dictionary_entry.Value)
                    {
                        // A later row whose type names the other light chain throws and ends the
                        // whole run before any inference. Rows with some other type string pass
                        // this check.
                        if ((pair[2] == "lambda" && (chain_types[dictionary_entry.Key] != ChainType.Lambda)) ||
                            (pair[2] == "kappa" && (chain_types[dictionary_entry.Key] != ChainType.Kappa)))
                            throw new ArgumentException("light chains of inconsistent type in lineage " + dictionary_entry.Key);
                    }
                }

            }




            // The parent folder of the partition file becomes the root for the per-lineage output
            // directories.
            var path = Directory.GetParent(dialog.FileName);

            dialog.Title = "Open the file containing information on sequences files and prior PMF files.";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (dialog.ShowDialog() == false)
            {
                textBox1.Text += "Action cancelled by user.\n";
                return;
            }

            Table t = new Table(dialog.FileName);
            PMFOnRearrangementParameters pmf_heavy = null, pmf_kappa = null, pmf_lambda = null;


            PolynucleotideCollection<char> heavy_library;
            // Each library path may be the literal "NULL", in which case an empty collection
            // stands in for that library.
            if (t.Data[0, 0] != "NULL")
                heavy_library = Reader.ReadFasta(t.Data[0, 0]);
            else heavy_library = new PolynucleotideCollection<char>();
            PolynucleotideCollection<char> kappa_library;
            if (t.Data[1, 0] != "NULL")
                kappa_library = Reader.ReadFasta(t.Data[1, 0]);
            else kappa_library = new PolynucleotideCollection<char>();
            PolynucleotideCollection<char> lambda_library;
            if (t.Data[2, 0] != "NULL")
                lambda_library = Reader.ReadFasta(t.Data[2, 0]);
            else lambda_library = new PolynucleotideCollection<char>();
            // A missing heavy PMF is replaced by a uniform prior, computed after riGlobal.Chain is
            // set to Heavy. A missing kappa or lambda PMF stays null. riGlobal.Chain is left at
            // the last chain whose entry was handled here.
            if (t.Data[3, 0] != "NULL")
                pmf_heavy = PMFOnRearrangementParameters.Read(t.Data[3, 0]);
            else
            {
                riGlobal.Chain = ChainType.Heavy;
                pmf_heavy = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
            }
            if (t.Data[4, 0] != "NULL")
            {
                riGlobal.Chain = ChainType.Kappa;
                pmf_kappa = PMFOnRearrangementParameters.Read(t.Data[4, 0]);
            }
            if (t.Data[5, 0] != "NULL")
            {
                riGlobal.Chain = ChainType.Lambda;
                pmf_lambda = PMFOnRearrangementParameters.Read(t.Data[5, 0]);
            }

            // CloneType.BothChains is set whatever ct was. ct only decides whether lineages gets
            // filled, so with SingleChain this loop has nothing to visit.
            pp.CT = CloneType.BothChains;
            PMFOnRearrangementParameters pmf = new PMFOnRearrangementParameters();

            foreach (var lineage in lineages)
            {
                // Lineages with a single pair are passed over, and no directory is created for
                // them.
                if (lineage.Value.Count >= 2)
                {
                    PolynucleotideCollection<char> heavies = new PolynucleotideCollection<char>();
                    PolynucleotideCollection<char> lights = new PolynucleotideCollection<char>();
                    // Sets the outPath field that getUCA writes its posterior and tree files
                    // under.
                    outPath = Directory.CreateDirectory(path.FullName + "\\" + lineage.Key);
                    pp.RI.Chain = chain_types[lineage.Key];
                    if (chain_types[lineage.Key] == ChainType.Kappa)
                        pmf = pmf_kappa;
                    else
                        pmf = pmf_lambda;

                    foreach (var pair in lineage.Value)
                    {
                        heavies.AddMember(heavy_library[pair[0]]);
                        if (chain_types[lineage.Key] == ChainType.Kappa)
                        {
                            // The light record is renamed from its own ID to its heavy partner's
                            // ID and then fetched by that ID, so both chains of a pair carry one
                            // name. The rename changes the shared library itself.
                            kappa_library.Rename(pair[1], pair[0]);
                            lights.AddMember(kappa_library[pair[0]]);
                        }
                        else
                        {
                            lambda_library.Rename(pair[1], pair[0]);
                            lights.AddMember(lambda_library[pair[0]]);
                        }
                    }

                    // Alignment runs only for more than one heavy record; otherwise both
                    // collections are used as they were built.
                    if (heavies.Count > 1)
                    {
                        pp.HeavyChains = ClustalWrapper.RunClustalOmega(heavies);
                        pp.LightChains = ClustalWrapper.RunClustalOmega(lights);
                    }
                    else
                    {
                        pp.HeavyChains = heavies;
                        pp.LightChains = lights;
                    }

                    // The collections are written as they will be passed to inference, aligned
                    // when alignment ran.
                    Writer.WriteFasta(pp.HeavyChains, outPath.FullName + "\\" + lineage.Key + "Heavies.fasta");
                    Writer.WriteFasta(pp.LightChains, outPath.FullName + "\\" + lineage.Key + "Lights.fasta");

                    // pmf_heavy is the heavy-chain prior and pmf is the prior for this lineage's light
                    // chain. The MDL return value is discarded.
                    getUCA(pp, pmf_heavy, pmf, outPath.FullName + "\\RearrangementParameters.txt");
                }
            }

            return;
        }

        /// <summary>
        /// Compares two scored sets of rearrangement parameters under one prior. Each set's
        /// marginal is the sum over its entries of exp(score - TopScore) times the prior
        /// probability. For example, scores -10 (TopScore) and -12, each with prior 0.5, give 0.5 +
        /// 0.5·e^-2 ≈ 0.568. The joint term sums only over parameters present in both sets.
        /// </summary>
        private double testKinship(ScoreKeeper<RearrangementParameters> rp1, ScoreKeeper<RearrangementParameters> rp2, PMFOnRearrangementParameters prior)
        {
            // Each set is keyed by its RearrangementParameters, and Dictionary.Add throws if the
            // same item appears twice in one set.
            var holders1 = new Dictionary<RearrangementParameters, LikelihoodHolder>();
            for (int i = 0; i < rp1.Count; i++)
            {
                holders1.Add(rp1[i].Item, new LikelihoodHolder()
                {
                    DJN = rp1[i].Item.DJN,
                    VDN = rp1[i].Item.VDN,
                    DJNScore = rp1[i].Item.DJNScores,
                    VDNScore = rp1[i].Item.VDNScores,
                    logLikelihood = rp1[i].Score
                });
            }

            var holders2 = new Dictionary<RearrangementParameters, LikelihoodHolder>();
            for (int i = 0; i < rp2.Count; i++)
            {
                holders2.Add(rp2[i].Item, new LikelihoodHolder()
                {
                    DJN = rp2[i].Item.DJN,
                    VDN = rp2[i].Item.VDN,
                    DJNScore = rp2[i].Item.DJNScores,
                    VDNScore = rp2[i].Item.VDNScores,
                    logLikelihood = rp2[i].Score
                });
            }

            // Shifting by TopScore makes the top entry contribute exp(0) = 1 times its prior,
            // which keeps the terms in a range exp can represent.
            double marginal1 = 0;
            for (int i = 0; i < rp1.Count; i++)
            {
                marginal1 += Math.Exp(rp1[i].Score - rp1.TopScore) * prior.Probability(rp1[i].Item);
            }

            double marginal2 = 0;
            for (int i = 0; i < rp2.Count; i++)
            {
                marginal2 += Math.Exp(rp2[i].Score - rp2.TopScore) * prior.Probability(rp2[i].Item);
            }

            double joint = 0;
            foreach (var entry in holders2)
            {
                double log_term = 0;
                // Parameters found in only the second set add nothing, and those found only in the
                // first are never visited.
                if (holders1.ContainsKey(entry.Key))
                {
                    log_term += entry.Value.logLikelihood + holders1[entry.Key].logLikelihood;
                    for (int k = 0; k < entry.Key.nVDN; k++)
                    {
                        double overlap = 0;
                        for (int b = 0; b < 5; b++)
                        {
                            // The overlap at position k is the sum of products of the two sets'
                            // profile entries. A zero overlap gives Math.Log(0) = negative
                            // infinity, so that parameter's term in the joint becomes exp(-∞) = 0.
                            overlap += holders1[entry.Key].VDN[k][b] * holders2[entry.Key].VDN[k][b];
                        }
                        // NucleotideEncoding<char>.LogPi is added and each set's own score at
                        // position k is subtracted. The DJN loop below repeats this for the other
                        // profile.
                        log_term += Math.Log(overlap) + NucleotideEncoding<char>.LogPi - holders1[entry.Key].VDNScore[k] - holders2[entry.Key].VDNScore[k];
                    }
                    for (int k = 0; k < entry.Key.nDJN; k++)
                    {
                        double overlap = 0;
                        for (int b = 0; b < 5; b++)
                        {
                            overlap += holders1[entry.Key].DJN[k][b] * holders2[entry.Key].DJN[k][b];
                        }
                        log_term += Math.Log(overlap) + NucleotideEncoding<char>.LogPi - holders1[entry.Key].DJNScore[k] - holders2[entry.Key].DJNScore[k];
                    }
                    // Both top scores are subtracted here, matching the shifts in the two
                    // marginals so that they cancel in the return value.
                    joint += Math.Exp(log_term - rp1.TopScore - rp2.TopScore) * prior.Probability(entry.Key);
                }
            }

            // The result is the log of the summed per-set marginals over the shared joint:
            // log(marginal1) + log(marginal2) - log(joint). The TopScores cancel, because the joint
            // was computed relative to the sum of both top scores. If no rearrangement is
            // shared, joint stays 0, -Math.Log(0) is positive infinity, and the result is positive
            // infinity.
            return -Math.Log(joint) + Math.Log(marginal1) + Math.Log(marginal2);
        }

        /// <summary>
        /// Handles the UCA button in two modes: a whole partition file, or a single packet from
        /// readFilesForProcessing, which may be single-chain or paired.
        /// </summary>
        private void getUCAButton_Click(object sender, RoutedEventArgs e)
        {
            if (wholePartitionRadioButton.IsChecked == true)
            {
                // The completion message is appended even when the partition routine returned
                // early because a dialog was cancelled.
                getUCAsFromPartition(bothChainsRadioButton.IsChecked.Value ? CloneType.BothChains : CloneType.SingleChain);
                textBox1.Text += "UCA inference complete.\n";
            }
            else
            {
                // A null packet ends the handler without a message.
                ProcessingPacket pp = readFilesForProcessing();
                if (pp == null)
                    return;


                if (pp.CT == CloneType.SingleChain)
                {
                    // Alignment is requested only when the checkbox is set and there are at least
                    // two sequences.
                    if (clustalCheckBox.IsChecked == true && pp.Query.Count > 1)
                    {
                        // If alignment fails, the failure is reported and no UCA is inferred.
                        try
                        {
                            pp.Query = ClustalWrapper.RunClustalOmega(pp.Query);
                        }
                        catch (Exception)
                        {
                            textBox1.Text += "Clustal Omega failed; no UCA was inferred.\n";
                            return;
                        }
                    }


                    // PC is assigned before the uniform prior is computed, the same order used in
                    // the paired branch and in AssignClonesButton_Click.
                    PC = pp.Query;
                    var prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                    // The returned MDL is discarded, and a non-empty filename makes getUCA write
                    // its output files.
                    getUCA(pp, prior, null, outputPath + "\\RearrangementParameters.txt");
                }
                else
                {
                    // Heavy chains are aligned first, and a failure there returns before the light
                    // chains are touched.
                    if (clustalCheckBox.IsChecked.Value && pp.HeavyChains.Count > 1)
                    {
                        try
                        {
                            pp.HeavyChains = ClustalWrapper.RunClustalOmega(pp.HeavyChains);
                        }
                        catch (Exception)
                        {
                            textBox1.Text += "Clustal Omega failed on the heavy chains; no UCA was inferred.\n";
                            return;
                        }

                        try
                        {
                            pp.LightChains = ClustalWrapper.RunClustalOmega(pp.LightChains);
                        }
                        catch (Exception)
                        {
                            textBox1.Text += "Clustal Omega failed on the light chains; no UCA was inferred.\n";
                            return;
                        }

                    }
                    // The first uniform prior is computed while riGlobal.Chain still holds the
                    // user's chain setting. The chain is then switched to Heavy for the second
                    // prior, and riGlobal stays on Heavy afterwards.
                    PC = pp.LightChains;
                    var prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                    riGlobal.Chain = ChainType.Heavy;
                    var pmf = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                    // The heavy-chain prior goes first and the light-chain prior second, the same
                    // order used by getUCAsFromPartition.
                    getUCA(pp, pmf, prior, outputPath + "\\RearrangementParameters.txt");
                }

                textBox1.Text += "Done.\n";
            }
            return;

        }




        /// <summary>
        /// Translates every sequence in the loaded collection, loading one first if none is held.
        /// It writes the protein FASTA and a per-sequence stop-codon flag file, both to outputPath.
        /// </summary>
        private void translateCollection()
        {
            // If loading still leaves pc null, for example after a cancelled dialog, the method
            // returns without writing anything.
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }

            var trans_pcol = new List<Polymer>();
            Polymer new_seq;

            foreach (var sequence in pc)
            {
                new_seq = new Polymer();

                new_seq.Name = sequence.Name;
                new_seq.Sequence = Translator.Translate(new string(sequence.Seq));
                trans_pcol.Add(new_seq);
            }
            using (var sw = File.CreateText(outputPath + "\\Translated.fasta"))
            {
                foreach (var p in trans_pcol)
                {
                    sw.WriteLine(">" + p.Name);
                    sw.WriteLine(p.Sequence);
                }
            }
            using (var sw = File.CreateText(outputPath + "\\StopsContent.txt"))
            {
                foreach (var p in trans_pcol)
                {
                    // The flag is 1 when the translation contains '*', so "MKV*R" is written as
                    // its name followed by a tab and 1.
                    sw.WriteLine(p.Name + "\t" + (p.Sequence.Contains("*") ? "1" : "0"));
                }
            }
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
            translateCollection();
            textBox1.Text += "Done.\n";
        }

        /// <summary>
        /// Renames sequences from a two-column key table, where column 0 is the old name and column
        /// 1 the new one. Every row, including the first, is read as a mapping, and a repeated old
        /// name makes Dictionary.Add throw. The renamed collection is written to outputPath.
        /// </summary>
        private void RenameSequences(object sender, RoutedEventArgs e)
        {
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Open file containing ID key.";
            dialog.Filter = "txt files|*.txt|all files|*.*";
            if (dialog.ShowDialog() == false)
                return;

            Table t = new Table(dialog.FileName);

            var rename_map = new Dictionary<string, string>();
            for (int i = 0; i < t.NRows; i++)
            {
                rename_map.Add(t.Data[i, 0], t.Data[i, 1]);
            }

            // The names are copied with ToList before renaming, so the loop does not enumerate the
            // collection it changes. Names absent from the key stay as they are.
            foreach (var p in pc.Cast<Polynucleotide<char>>().ToList())
            {
                if (rename_map.ContainsKey(p.Name))
                {
                    pc.Rename(p.Name, rename_map[p.Name]);
                }
            }
            Writer.WriteFasta(pc, outputPath + "\\" + pc.Name + "-renamed.fasta");
        }

        /// <summary>
        /// Strips ':', ',', '(' and ')' from every name, because these characters carry meaning in
        /// Newick tree strings. For example, "A:1,(x)" becomes "A1x". A repeated original name is
        /// skipped by the empty catch, and all the name changes are then applied in a single Rename
        /// call.
        /// </summary>
        void MakeSafeForNodeName(PolynucleotideCollection<char> polynucCollection)
        {
            Dictionary<string, string> name_changes = new Dictionary<string, string>();

            foreach (var p in polynucCollection)
            {
                string new_name = p.Name.Replace(":", "").Replace(",", "").Replace("(", "").Replace(")", ""); ;
                try { name_changes.Add(p.Name, new_name); }
                catch (ArgumentException) { }
            }

            polynucCollection.Rename(name_changes);

        }

        /// <summary>
        /// Assigns clones for one query collection and writes the assignments to the text box and
        /// to a file. The prior field is loaded only when it is null, so the prior chosen on the
        /// first click is reused on later clicks.
        /// </summary>
        private void AssignClonesButton_Click(object sender, RoutedEventArgs e)
        {
            var pp = readFilesForProcessing();
            if (pp == null)
                return;
            if (prior == null)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                dialog.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
                dialog.Filter = "text files|*.txt|all files|*.*";

                if (dialog.ShowDialog() == true)
                    prior = PMFOnRearrangementParameters.Read(dialog.FileName);
                else
                {
                    PC = pp.Query;
                    prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);
                }
            }
            // The name is taken before alignment because the aligned collection replaces pp.Query,
            // and the output file is named from this value.
            string pName = pp.Query.Name;
            // An alignment failure is ignored, and clones are then assigned on the unaligned
            // query.
            try { pp.Query = ClustalWrapper.RunClustalOmega(pp.Query); }
            catch (Exception) { }
            PC = pp.Query;
            List<string> clone_assignments = GetClones(pp.Query, prior);

            foreach (var p in clone_assignments)
            {
                textBox1.Text += p;
            }
            // Each assignment string is written with Write, so no separator is added between
            // entries.
            using (var sw = File.CreateText(outputPath + "\\" + pName + "CloneAssignments.txt"))
            {
                foreach (var p in clone_assignments)
                {
                    sw.Write(p);
                }
            }
        }

        /// <summary>
        /// Does the same as AssignClonesButton_Click for a given collection and prior. Alignment
        /// failures are ignored here too, and the output file is named from the collection's name
        /// as it was before alignment.
        /// </summary>
        void assignClonesUsingPhylogenetics(PolynucleotideCollection<char> pCol, PMFOnRearrangementParameters prior)
        {
            string pName = pCol.Name;
            try { pCol = ClustalWrapper.RunClustalOmega(pCol); }
            catch (Exception) { }
            PC = pCol;
            List<string> clone_assignments = GetClones(pc, prior);

            using (StreamWriter sw = File.CreateText(outputPath + "\\" + pName + "CloneAssignments.txt"))
            {
                foreach (var p in clone_assignments)
                {
                    sw.Write(p);
                }
            }
        }

        /// <summary>
        /// Runs clone assignment on every *.fasta file in a chosen folder and writes one combined
        /// ClonalAnalysis.txt there. The file is created with a header, then each input is appended
        /// by reopening it, so results already written stay on disk if a later file fails.
        /// outputPath is set to the folder.
        /// </summary>
        private void BulkCloneAssign()
        {
            System.Windows.Forms.FolderBrowserDialog ofd = new System.Windows.Forms.FolderBrowserDialog();
            ofd.RootFolder = Environment.SpecialFolder.Personal;
            var result = ofd.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.Cancel)
                return;
            // This empty PMF is replaced in both branches below, by the file chosen in the dialog
            // or by a uniform prior.
            PMFOnRearrangementParameters prior = new PMFOnRearrangementParameters();
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
            dialog.Filter = "text files|*.txt|all files|*.*";
            if (dialog.ShowDialog() == true)
                prior = PMFOnRearrangementParameters.Read(dialog.FileName);
            else
                prior = ARPPLib.GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);

            var path = ofd.SelectedPath;
            outputPath = path;
            var filenames = Directory.GetFiles(path, "*.fasta");
            // File.CreateText replaces any ClonalAnalysis.txt already in the folder.
            var outname = path + "\\ClonalAnalysis.txt";
            using (StreamWriter sw = File.CreateText(outname))
            {
                sw.WriteLine("ClanID\tReadID\tSubGroup\tDeltaMDL");
            }

            foreach (var filename in filenames)
            {
                var pc = Reader.ReadFasta(filename);
                // Collections with fewer than two reads are logged as a singleton with subgroup 0
                // and are not aligned. An empty file holds no reads and is passed over.
                if (pc.Count == 0) continue;
                // A one-read file gives a single line, for example "clanX\tread7\t0\tSingleton".
                if (pc.Count < 2)
                {
                    var names = pc.GetNames();
                    using (StreamWriter sw = File.AppendText(outname))
                    {
                        sw.WriteLine(pc.Name + "\t" + pc[names[0]].Name + "\t0\tSingleton");
                        sw.Flush();
                    }
                    continue;
                }

                try
                {
                    var oldName = pc.Name;
                    pc = ClustalWrapper.RunClustalOmega(pc);
                    // The name is restored after alignment so that every output line starts with
                    // the input collection's name.
                    pc.Name = oldName;
                    List<String> clone_assignments = GetClones(pc, prior);


                    using (StreamWriter sw = File.AppendText(outname))
                    {
                        foreach (var line in clone_assignments)
                        {
                            sw.Write(pc.Name + "\t" + line);
                        }
                        sw.Flush();
                    }
                }
                catch (Exception)
                {
                    using (StreamWriter sw = File.AppendText(path + "\\ClonalAnalysis.txt"))
                    {
                        sw.WriteLine(pc.Name + "\tExceptionThrown");
                        sw.Flush();
                    }
                }
            }

        }

        /// <summary>
        /// Groups reads into clans keyed by V gene, J gene and CDR3 length, then writes one line
        /// per read giving the clan index and size. Because metaclans is set to true, the CDR3
        /// length in each key is forced to 0 and the output file is Metaclans.txt. For example,
        /// reads with V1/J2 and CDR3 lengths 15 and 18 share one metaclan, while the length column
        /// still shows 15 and 18.
        /// </summary>
        private void assignClansButton_Click(object sender, RoutedEventArgs e)
        {
            var metaclans = true;
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Title = "Open sequence collection.";
            dialog.Filter = "fasta files|*.fasta|all files|*.*";
            if (dialog.ShowDialog() == false)
                return;

            var all_sequences = Reader.ReadFasta(dialog.FileName);
            MakeSafeForNodeName(all_sequences);

            var cssfilename = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
            // An empty file name means the user cancelled.
            if (cssfilename.Length == 0) return;

            var seq_info = ClonotypeAssigner.ReadCloneSequenceInfo(cssfilename);
            var lengthDictionary = new Dictionary<string, int>();

            foreach (var p in seq_info)
            {
                // A repeated CDR3 name makes Dictionary.Add throw here, before any grouping.
                lengthDictionary.Add(p.CDR3.Name, p.CDR3.Seq.Length);
            }

            var assembly = new Dictionary<ClanType, List<String>>();
            int cdr3 = 0;
            foreach (var p in seq_info)
            {
                cdr3 = p.CDR3.Seq.Length;
                if (metaclans)
                    cdr3 = 0;
                var clanType = new ClanType() { CDR3Length = cdr3, VGene = p.VGene, JGene = p.JGene };


                if (!assembly.ContainsKey(clanType))
                    assembly.Add(clanType, new List<string>());

                assembly[clanType].Add(p.CDR3.Name);
            }

            string output = "ReadID\tClanID\tVGene\tJGene\tCDR3Length\tClanSize\n";
            {
                // Clan IDs run 0, 1, 2 and so on, in the order the dictionary enumerates its keys.
                int i = 0;
                var indices = new Dictionary<ClanType, int>();
                foreach (var p in assembly)
                {
                    indices.Add(p.Key, i);
                    foreach (var q in p.Value)
                        output += q + "\t" + i + "\t" + p.Key.VGene + "\t" + p.Key.JGene + "\t" + lengthDictionary[q] + "\t" + p.Value.Count + "\n";
                    i++;
                }

            }

            var opname = "\\Clans.txt";

            if (metaclans)
                opname = "\\Metaclans.txt";

            // The output is written next to the summary file, and outputPath is overwritten to
            // that folder.
            outputPath = Path.GetDirectoryName(cssfilename);
            using (var sw = File.CreateText(outputPath + opname))
            {
                sw.Write(output);
            }
        }

        private void assignClonesEnMasseButton_Click(object sender, RoutedEventArgs e)
        {
            // riGlobal is refreshed from the form before the bulk run.
            riGlobal = readRunInfo();
            BulkCloneAssign();
        }

        /// <summary>
        /// Trims and aligns the loaded collection to VH and writes TrimmedAndAligned.fasta to the
        /// run's output directory. Run info is refreshed and named after the collection so that
        /// fileManager can set up the output and error-log paths. The error log is opened before
        /// alignToVH and closed after it, so anything written to it during the call ends up in the
        /// file. The log is deleted when it is empty; otherwise a warning that points to it is
        /// written.
        /// </summary>
        private void trimToVHEncoded()
        {
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }
            riGlobal = readRunInfo();
            riGlobal.FileName = pc.Name;
            fileManager.SetOutputFiles(riGlobal.ID);
            exception_writer = File.CreateText(fileManager.ErrorLogFile);
            var trimmed_collection = alignToVH();

            string path = fileManager.OutputDirectory + "\\";
            using (var sw = File.CreateText(path + "TrimmedAndAligned.fasta"))
            {
                foreach (var p in trimmed_collection)
                {
                    // Each record is written as the FASTA string that Writer.WriteFasta returns
                    // for it.
                    sw.Write(Writer.WriteFasta(p));
                    sw.Flush();
                }
            }

            exception_writer.Close();
            var fi = new FileInfo(fileManager.ErrorLogFile);
            // The length is read only after Close, so it reflects everything written to the log.
            if (fi.Length == 0)
            {
                File.Delete(fileManager.ErrorLogFile);
            }
            else
            {
                var str = "Warning: Not all sequences were successfully parsed. Please see " + fileManager.ErrorLogFile + " for more information.\n";
                textbox_write(str);
            }

        }

        private void alignToVHButton_Click(object sender, RoutedEventArgs e)
        {
            trimToVHEncoded();
        }



        /// <summary>
        /// Makes sure a collection is loaded and run info is refreshed before the posterior on
        /// rearrangement parameters is computed.
        /// </summary>
        private void button6_Click(object sender, RoutedEventArgs e)
        {
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }
            riGlobal = readRunInfo();

            computePosteriorOnRearrangmentParameters();
        }
    }
}
