/*
 * Groups sequence names into clonal families in two stages. GetPrepartition first builds coarse,
 * possibly overlapping blocks, keyed on every V and J gene name that a sequence's marginals
 * mention. A PartitionSemipartition overload then gathers each block's sequences into chain
 * collections. In the serial overloads, each block of 2 to 30 names is split by a GreedyAggregator
 * driven by a clone bundle's MDL. The parallel overload hands all blocks to a ParallelWorkManager
 * and pumps a nested dispatcher frame until AllWorkCompleted ends it. Every overload writes
 * Prepartition.txt, and optionally failed.txt, into the folder of the output file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using MMLib3;
using System.Diagnostics;
using TBKMath;
using System.Windows;
using System.Windows.Threading;
using RallaRio;

namespace WinARPP
{
    public class KinshipInferrer
    {
        /// <summary>
        /// Copied onto each clone bundle by the two serial overloads.
        /// </summary>
        public bool UseMultipleSequenceAlignment = false;
        private RunInfo runInfo;
        /// <summary>
        /// Passed to every clone bundle and to the parallel worker.
        /// </summary>
        public bool Quicktree = false;

        /// <summary>
        /// Set by PartitionSemipartitionParallel and read by AllWorkCompleted, so two parallel runs
        /// on one instance would share it, along with pw and frame.
        /// </summary>
        ParallelWorkManager<string, HashSet<string>> manager;
        ProgressWindow pw;
        /// <summary>
        /// Pushed by the parallel overload and released by AllWorkCompleted through Continue.
        /// </summary>
        DispatcherFrame frame;

        public KinshipInferrer(RunInfo ri, bool useMultipleSequenceAlignment, bool quickTree)
        {
            this.runInfo = ri;
            this.Quicktree = quickTree;
            this.UseMultipleSequenceAlignment = useMultipleSequenceAlignment;
        }

        /// <summary>
        /// Paired-chain serial partition. Each block gets a heavy and a light collection holding
        /// only names present in both heavy and one light collection. Blocks of 2 to 30 names are
        /// re-split by greedy aggregation; single names pass through unchanged, and larger blocks
        /// are left out of the result and written to their own file. heavy must not be null once
        /// any name is found in kappa or lambda.
        /// </summary>
        public Semipartition<string> PartitionSemipartition(Semipartition<string> prepartition, PolynucleotideCollection<char> heavy, PolynucleotideCollection<char> kappa, PolynucleotideCollection<char> lambda, PMFOnRearrangementParameters heavyPrior, PMFOnRearrangementParameters kappaPrior, PMFOnRearrangementParameters lambdaPrior, string outputfilename)
        {
            int totalCount = 0;
            foreach (HashSet<string> block in prepartition)
            {
                totalCount += block.Count;
            }

            List<PolynucleotideCollection<char>[]> cloneBundlesHK = new List<PolynucleotideCollection<char>[]>();
            Dictionary<int, ChainType> lightchainTypes = new Dictionary<int, ChainType>();
            int kp = -1;
            // Keys are HashSet instances, which compare by reference, so the index follows
            // enumeration order: the nth distinct block maps to n - 1.
            Dictionary<HashSet<string>, int> pivotLocations = new Dictionary<HashSet<string>, int>();
            foreach (HashSet<string> block in prepartition)
            {
                if (!pivotLocations.ContainsKey(block))
                {
                    kp++;
                    cloneBundlesHK.Add(new PolynucleotideCollection<char>[2]);
                    pivotLocations.Add(block, kp);
                }
                cloneBundlesHK[kp][0] = new PolynucleotideCollection<char>();//Heavy
                cloneBundlesHK[kp][1] = new PolynucleotideCollection<char>();//Light
                foreach (string name in block)
                {
                    // Kappa is checked before lambda, so a name in both counts as kappa. Names in
                    // neither are skipped and never reach the heavy collection.
                    if (kappa != null && kappa.Contains(name))
                    {
                        // The block's light type comes from the first name found in a light
                        // collection, even if that name is removed below for lacking a heavy
                        // chain.
                        if (!lightchainTypes.ContainsKey(kp))
                            lightchainTypes.Add(kp, ChainType.Kappa);

                        cloneBundlesHK[kp][1].AddMember(kappa[name]);
                    }
                    else if (lambda != null && lambda.Contains(name))
                    {
                        if (!lightchainTypes.ContainsKey(kp))
                            lightchainTypes.Add(kp, ChainType.Lambda);

                        cloneBundlesHK[kp][1].AddMember(lambda[name]);
                    }
                    else
                    {
                        continue;
                    }

                    // A light chain without a heavy partner is taken out again, keeping both
                    // collections to the same names. Example: block {a, b} with a in kappa and
                    // heavy, b in lambda only: heavy holds {a}, light holds {a}, and the type is
                    // Kappa if a was met first.
                    if (heavy.Contains(name))
                    {
                        cloneBundlesHK[kp][0].AddMember(heavy[name]);
                    }
                    else
                    {
                        cloneBundlesHK[kp][1].RemoveMember(name);
                    }
                }
            }

            totalCount = 0;

            Semipartition<string> sp = new Semipartition<string>();
            string outputpath = Directory.GetParent(outputfilename).FullName;
            List<string> failed = new List<string>();
            // One tab-separated line per name: the 1-based block number, the name and the block
            // size. The path uses a backslash separator.
            StreamWriter sw = File.CreateText(outputpath + "\\Prepartition.txt");
            foreach (HashSet<string> block in prepartition)
            {
                totalCount++;
                foreach (string name in block)
                {
                    sw.WriteLine(totalCount + "\t" + name + "\t" + block.Count);
                }                
            }
            sw.Close();

            totalCount = 0;
            Stopwatch watch = new Stopwatch();

            foreach (HashSet<string> block in prepartition)
            {
                totalCount++;

                // The line is left open here and completed below with either SKIPPED or the
                // block's elapsed minutes.
                StreamWriter sw3 = File.AppendText(outputpath + "\\Progress.txt");
                sw3.Write(totalCount + "\t" + prepartition.Blocks.Count + "\t" + block.Count);
                sw3.Close();

                // Names of a block over 30 reach neither the returned semipartition nor
                // failed.txt; Block<n>.txt is their only record.
                if (block.Count > 30)
                {
                    StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                    sw2.WriteLine("\tSKIPPED.");
                    sw2.Close();

                    sw2 = File.AppendText(outputpath + "\\Block" + totalCount + ".txt");
                    foreach (string name in block)
                        sw2.WriteLine(name);

                    sw2.Close();
                    continue;
                }

                // The watch is reset after every timed block, so each Progress line reports only
                // that block's time.
                watch.Start();

                // Empty and single-name blocks need no aggregation and are kept whole.
                if (block.Count < 2)
                {
                    sp.AddBlock(block);
                    StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                    // Milliseconds become minutes with two decimals, e.g. 90000 ms prints 1.50.
                    sw2.WriteLine("\t" + (watch.ElapsedMilliseconds / 60000d).ToString("f2"));
                    sw2.Close();
                    watch.Reset();
                    continue;
                }

                // The bundle sees only the names that have both chains, so other names of this
                // block are in neither the result nor the failed list.
                CloneBundleTwoChains cb = new CloneBundleTwoChains(runInfo, cloneBundlesHK[pivotLocations[block]][0], cloneBundlesHK[pivotLocations[block]][1], heavyPrior, kappaPrior, lambdaPrior);                
                // A block whose reads all lack light chains has no entry here; its bundle is then
                // empty, so its reads are left out like any read without a light chain.
                cb.LightChainType = lightchainTypes.GetValueOrDefault(pivotLocations[block]);
                cb.UseMultipleSequenceAlignment = UseMultipleSequenceAlignment;
                cb.OutputPath = Directory.GetParent(outputfilename);
                cb.QuickTree = Quicktree;

                // The aggregator scores candidate groupings with the bundle's MDL. Names are
                // stepped in the heavy collection's order.
                GreedyAggregator<string> agg = new GreedyAggregator<string>(cb.MDL);
                foreach (var p in cloneBundlesHK[pivotLocations[block]][0])
                {
                    // A false result puts the name on the failed list.
                    if (!agg.Step(p.Name))
                    {
                        failed.Add(p.Name);
                    }
                }

                foreach (HashSet<string> b in agg.Blocks)
                    sp.AddBlock(b);

                {
                StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                sw2.WriteLine("\t" + (watch.ElapsedMilliseconds / 60000d).ToString("f2"));
                sw2.Close();
                }
                watch.Reset();
            }

            // failed.txt is created only when some name failed, so an older file from a previous
            // run can remain.
            if (failed.Count > 0)
            {
                StreamWriter sw2 = File.CreateText(outputpath + "\\failed.txt");
                foreach (string name in failed)
                    sw2.WriteLine(name);

                sw2.Close();
            }

            return sp;
        }

        /// <summary>
        /// Builds the same chain collections as the serial paired overload, then splits every block
        /// on a work manager. It shows a ProgressWindow and blocks the caller inside a nested
        /// dispatcher frame until all work completes, so it must run on a thread with a WPF
        /// dispatcher. Block size limits of the serial path do not apply here. The caller's
        /// prepartition is modified in place.
        /// </summary>
        public Semipartition<string> PartitionSemipartitionParallel(Semipartition<string> prepartition, PolynucleotideCollection<char> heavy, PolynucleotideCollection<char> kappa, PolynucleotideCollection<char> lambda, PMFOnRearrangementParameters heavyPrior, PMFOnRearrangementParameters kappaPrior, PMFOnRearrangementParameters lambdaPrior, string outputfilename)
        {
            int totalCount = 0;
            foreach (HashSet<string> block in prepartition)
            {
                totalCount += block.Count;
            }

            List<PolynucleotideCollection<char>[]> cloneBundlesHK = new List<PolynucleotideCollection<char>[]>();
            Dictionary<int, ChainType> lightchainTypes = new Dictionary<int, ChainType>();
            int kp = -1;
            Dictionary<HashSet<string>, int> pivotLocations = new Dictionary<HashSet<string>, int>();
            foreach (HashSet<string> block in prepartition)
            {
                if (!pivotLocations.ContainsKey(block))
                {
                    kp++;
                    cloneBundlesHK.Add(new PolynucleotideCollection<char>[2]);
                    pivotLocations.Add(block, kp);
                }
                cloneBundlesHK[kp][0] = new PolynucleotideCollection<char>();//Heavy
                cloneBundlesHK[kp][1] = new PolynucleotideCollection<char>();//Light
                foreach (string name in block)
                {
                    if (kappa != null && kappa.Contains(name))
                    {
                        if (!lightchainTypes.ContainsKey(kp))
                            lightchainTypes.Add(kp, ChainType.Kappa);

                        cloneBundlesHK[kp][1].AddMember(kappa[name]);
                    }
                    else if (lambda != null && lambda.Contains(name))
                    {
                        if (!lightchainTypes.ContainsKey(kp))
                            lightchainTypes.Add(kp, ChainType.Lambda);

                        cloneBundlesHK[kp][1].AddMember(lambda[name]);
                    }
                    else
                    {
                        continue;
                    }

                    if (heavy.Contains(name))
                    {
                        cloneBundlesHK[kp][0].AddMember(heavy[name]);
                    }
                    else
                    {
                        cloneBundlesHK[kp][1].RemoveMember(name);
                    }
                }
            }

            for (int i = 0; i < prepartition.Blocks.Count; i++)
            {
                // A block whose heavy or light sequences differ in length keeps only the first
                // name of its heavy collection; the other names are dropped from the block itself
                // and from both chain collections. Members without both chains are in neither
                // collection and stay in the block, where no worker scores them.
                if (!cloneBundlesHK[i][0].HasUniformLength() || !cloneBundlesHK[i][1].HasUniformLength())
                {
                    List<string> names = cloneBundlesHK[i][0].GetNames();
                    // Counting down to 1 keeps names[0], so a trimmed block keeps one paired name.
                    for (int j = names.Count - 1; j > 0; j--)
                    {
                        // Because pivotLocations compares blocks by reference, removing names here
                        // does not break the block-to-bundle lookup used by the worker.
                        prepartition.Blocks.ElementAt(i).Remove(names[j]);
                        cloneBundlesHK[i][0].RemoveMember(names[j]);
                        cloneBundlesHK[i][1].RemoveMember(names[j]);
                    }
                }
            }

            totalCount = 0;

            Semipartition<string> sp = new Semipartition<string>();
            string outputpath = Directory.GetParent(outputfilename).FullName;
            List<string> failed = new List<string>();
            // Written after trimming, so it reflects the blocks as the workers receive them.
            StreamWriter sw = File.CreateText(outputpath + "\\Prepartition.txt");
            foreach (HashSet<string> block in prepartition)
            {
                totalCount++;
                foreach (string name in block)
                {
                    sw.WriteLine(totalCount + "\t" + name + "\t" + block.Count);
                }
            }
            sw.Close();

            pw = new ProgressWindow();            
            
            // The parallel path always runs without multiple sequence alignment, whatever the
            // constructor was given; the field is left as it is for later calls.
            KinshipInferenceWorker w = new KinshipInferenceWorker(cloneBundlesHK, pivotLocations, heavyPrior, kappaPrior, lambdaPrior, runInfo, false, Quicktree, lightchainTypes);
            // The manager receives the live Blocks collection and the worker, which holds the
            // bundles and the pivotLocations map built above.
            manager = new ParallelWorkManager<string, HashSet<string>>(prepartition.Blocks, w, 4);
            manager.AllWorkCompletedEvent+=new AllWorkCompletedEventHandler<HashSet<string>>(AllWorkCompleted);

            // The manager's progress display is hosted on the window's canvas, and the canvas
            // takes the display's size.
            pw.canvas.Children.Add(manager.PPI);
            pw.canvas.Height = manager.PPI.Height;
            pw.canvas.Width = manager.PPI.Width;
            pw.Show();

            // AllWorkCompleted ends the nested frame, which keeps the window's dispatcher running the
            // progress bars until every block is done.
            frame = new DispatcherFrame();
            manager.Go();
            // With no blocks nothing is waited for, and AggregatedResults is read at once.
            if (prepartition.Blocks.Count > 0)
                Dispatcher.PushFrame(frame);
            // Reached only after AllWorkCompleted has set Continue to false, so the results are
            // complete.
            foreach (HashSet<string> b in manager.AggregatedResults)
                sp.AddBlock(b);
            // The workers do not report the names they could not place; a name of the chain
            // collections that is in no returned block is one of them. Each such name is added
            // to placed when first met, so it is listed once.
            HashSet<string> placed = new HashSet<string>(sp.Blocks.SelectMany(b => b));
            foreach (PolynucleotideCollection<char>[] bundle in cloneBundlesHK)
                foreach (var p in bundle[0])
                    if (placed.Add(p.Name))
                        failed.Add(p.Name);
            
            // As in the serial overload, failed.txt is created only when some name is unplaced.
            if (failed.Count > 0)
            {
                StreamWriter sw2 = File.CreateText(outputpath + "\\failed.txt");
                foreach (string name in failed)
                    sw2.WriteLine(name);

                sw2.Close();
            }

            return sp;
        }

        /// <summary>
        /// Handler for the manager's completion event. The text update is queued on the text box's
        /// own dispatcher, so it works from whichever thread raised the event. Clearing Continue
        /// makes the pending PushFrame return.
        /// </summary>
        void AllWorkCompleted(object sender, WorkCompletedEventArgs<HashSet<string>> e)
        {
            List<HashSet<string>> results = manager.AggregatedResults;
            this.pw.textBox1.Dispatcher.BeginInvoke((Action)(() => { this.pw.textBox1.Text = String.Format("Done. There are {0} entries in the aggregated results.", results.Count); }));
            frame.Continue = false;
        }

        /// <summary>
        /// Single-chain serial partition. Each block's collection holds every name of the block
        /// that polynucleotides contains, with no light-chain pairing. Aggregation, size limits and
        /// progress files are as in the paired serial overload.
        /// </summary>
        public Semipartition<string> PartitionSemipartition(Semipartition<string> prepartition, PolynucleotideCollection<char> polynucleotides, PMFOnRearrangementParameters RPPrior, string outputfilename)
        {
            int totalCount = 0;
            foreach (HashSet<string> block in prepartition)
            {
                totalCount += block.Count;
            }
    
            List<PolynucleotideCollection<char>> cloneBundles = new List<PolynucleotideCollection<char>>();
            int kp = -1;
            Dictionary<HashSet<string>, int> pivotLocations = new Dictionary<HashSet<string>, int>();
            foreach (HashSet<string> block in prepartition)
            {
                if (!pivotLocations.ContainsKey(block))
                {
                    kp++;
                    cloneBundles.Add(new PolynucleotideCollection<char>());
                    pivotLocations.Add(block, kp);
                }                
                foreach (string name in block)
                {
                    // Names missing from polynucleotides stay out of the bundle, so in blocks of 2
                    // to 30 they reach neither the result nor failed.txt.
                    if (polynucleotides.Contains(name))
                    {
                        cloneBundles[kp].AddMember(polynucleotides[name]);
                    }
                }
            }

            totalCount = 0;

            Semipartition<string> sp = new Semipartition<string>();
            string outputpath = Directory.GetParent(outputfilename).FullName;
            List<string> failed = new List<string>();
            StreamWriter sw = File.CreateText(outputpath + "\\Prepartition.txt");
            foreach (HashSet<string> block in prepartition)
            {
                totalCount++;
                foreach (string name in block)
                {
                    sw.WriteLine(totalCount + "\t" + name + "\t" + block.Count);
                }
            }
            sw.Close();

            totalCount = 0;
            Stopwatch watch = new Stopwatch();

            foreach (HashSet<string> block in prepartition)
            {
                totalCount++;


                StreamWriter sw3 = File.AppendText(outputpath + "\\Progress.txt");
                sw3.Write(totalCount + "\t" + prepartition.Blocks.Count + "\t" + block.Count);
                sw3.Close();

                // Blocks over 30 are left out of the result and listed in Block<n>.txt, the same
                // as in the paired path.
                if (block.Count > 30)
                {
                    StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                    sw2.WriteLine("\tSKIPPED.");
                    sw2.Close();

                    sw2 = File.AppendText(outputpath + "\\Block" + totalCount + ".txt");
                    foreach (string name in block)
                        sw2.WriteLine(name);

                    sw2.Close();
                    continue;
                }

                watch.Start();

                // Blocks of zero or one name are copied as they are.
                if (block.Count < 2)
                {
                    sp.AddBlock(block);
                    StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                    sw2.WriteLine("\t" + (watch.ElapsedMilliseconds / 60000d).ToString("f2"));
                    sw2.Close();
                    watch.Reset();
                    continue;
                }
                // One bundle per block, scored with the single rearrangement prior.
                CloneBundleOneChain cb = new CloneBundleOneChain(runInfo, cloneBundles[pivotLocations[block]], RPPrior);
                cb.UseMultipleSequenceAlignment = UseMultipleSequenceAlignment;
                cb.OutputPath = Directory.GetParent(outputfilename);
                cb.QuickTree = Quicktree;

                GreedyAggregator<string> agg = new GreedyAggregator<string>(cb.MDL);
                // Each name of the bundle is offered once to the aggregator; a false return marks
                // it failed.
                foreach (var p in cloneBundles[pivotLocations[block]])
                {
                    if (!agg.Step(p.Name))
                    {
                        failed.Add(p.Name);
                    }
                }

                foreach (HashSet<string> b in agg.Blocks)
                    sp.AddBlock(b);

                {
                StreamWriter sw2 = File.AppendText(outputpath + "\\Progress.txt");
                sw2.WriteLine("\t" + (watch.ElapsedMilliseconds / 60000d).ToString("f2"));
                sw2.Close();
                }
                // Resetting keeps the next block's timing separate.
                watch.Reset();
            }

            {
                // Unlike the paired overloads, this always creates failed.txt, empty when nothing
                // failed.
                StreamWriter sw2 = File.CreateText(outputpath + "\\failed.txt");
                foreach (string name in failed)
                    sw2.WriteLine(name);

                sw2.Close();
            }

            return sp;
        }

        /// <summary>
        /// Builds the paired-chain prepartition. Each heavy name is placed in one block for every
        /// combination of heavy V, heavy J, light V and light J gene names in its marginals. A name
        /// can therefore sit in several blocks. Only heavy names are iterated, so light-only names
        /// never appear.
        /// </summary>
        public Semipartition<String> GetPrepartition(Dictionary<string, ParsedARMarginals> hMarginals, Dictionary<string, ParsedARMarginals> kMarginals, Dictionary<string, ParsedARMarginals> lMarginals)
        {
            Dictionary<string, HashSet<string>> blocks = new Dictionary<string, HashSet<string>>();
            foreach (KeyValuePair<string, ParsedARMarginals> kvp in hMarginals)
            {
                Dictionary<string, double> vscoresH = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> item in kvp.Value.VMarginals)
                {
                    // The gene name is the text before the first '*'; a key without '*' is used
                    // whole. Example: "A*01" at 0.6 and "A*02" at 0.3 both count under "A", for a
                    // total of 0.9. Only the keys decide which blocks a name joins.
                    string mark = item.Key.Split('*')[0];
                    if (!vscoresH.ContainsKey(mark))
                        vscoresH.Add(mark, 0.0);

                    vscoresH[mark] += item.Value;
                }

                Dictionary<string, double> jscoresH = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> item in kvp.Value.JMarginals)
                {
                    string mark = item.Key.Split('*')[0];
                    if (!jscoresH.ContainsKey(mark))
                        jscoresH.Add(mark, 0.0);

                    jscoresH[mark] += item.Value;
                }

                Dictionary<string, double> vscoresK = new Dictionary<string, double>();
                Dictionary<string, double> jscoresK = new Dictionary<string, double>();
                // Kappa marginals are used if present for this name; lambda marginals are used
                // only otherwise. Both fill the same light-chain tables.
                if (kMarginals != null && kMarginals.ContainsKey(kvp.Key))
                {
                    foreach (KeyValuePair<string, double> item in kMarginals[kvp.Key].VMarginals)
                    {
                        string mark = item.Key.Split('*')[0];
                        if (!vscoresK.ContainsKey(mark))
                            vscoresK.Add(mark, 0.0);

                        vscoresK[mark] += item.Value;
                    }

                    foreach (KeyValuePair<string, double> item in kMarginals[kvp.Key].JMarginals)
                    {
                        string mark = item.Key.Split('*')[0];
                        if (!jscoresK.ContainsKey(mark))
                            jscoresK.Add(mark, 0.0);

                        jscoresK[mark] += item.Value;
                    }

                }
                else if (lMarginals != null && lMarginals.ContainsKey(kvp.Key))
                {
                    foreach (KeyValuePair<string, double> item in lMarginals[kvp.Key].VMarginals)
                    {
                        string mark = item.Key.Split('*')[0];
                        if (!vscoresK.ContainsKey(mark))
                            vscoresK.Add(mark, 0.0);

                        vscoresK[mark] += item.Value;
                    }

                    foreach (KeyValuePair<string, double> item in lMarginals[kvp.Key].JMarginals)
                    {
                        string mark = item.Key.Split('*')[0];
                        if (!jscoresK.ContainsKey(mark))
                            jscoresK.Add(mark, 0.0);

                        jscoresK[mark] += item.Value;
                    }
                }


                // Cross product of the four gene-name sets. Example: 2 heavy V, 1 heavy J, 1 light
                // V and 2 light J names give 4 keys. If any set is empty, for instance a name with
                // no light marginals, no key is built and the name is in no block.
                foreach (KeyValuePair<string, double> vH in vscoresH)
                {
                    foreach (KeyValuePair<string, double> jH in jscoresH)
                    {
                        foreach (KeyValuePair<string, double> vK in vscoresK)
                        {
                            foreach (KeyValuePair<string, double> jK in jscoresK)
                            {
                                // Keys join the four gene names with '|', so names sharing all
                                // four fall into one block.
                                string key = vH.Key + "|" + jH.Key + "|" + vK.Key + "|" + jK.Key;
                                if (!blocks.ContainsKey(key))
                                    blocks.Add(key, new HashSet<string>());

                                blocks[key].Add(kvp.Key);
                            }
                        }
                    }
                }
            }

            // Blocks are added in dictionary enumeration order, and that order sets the block
            // numbering in the partition methods' files.
            Semipartition<string> subd = new Semipartition<string>();
            foreach (var b in blocks)
                subd.AddBlock(b.Value);

            subd.PurgeSubblocks();

            return subd;
        }

        /// <summary>
        /// Single-chain prepartition. Each name is placed in one block per pair of V and J gene
        /// names, with each gene name cut at '*'. A name with no V or no J marginals yields no key
        /// and is in no block.
        /// </summary>
        public Semipartition<String> GetPrepartition(Dictionary<string, ParsedARMarginals> geneMarginals)
        {
            Dictionary<string, HashSet<string>> blocks = new Dictionary<string, HashSet<string>>();
            foreach (KeyValuePair<string, ParsedARMarginals> kvp in geneMarginals)
            {
                Dictionary<string, double> vscoresH = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> item in kvp.Value.VMarginals)
                {
                    string mark = item.Key.Split('*')[0];
                    if (!vscoresH.ContainsKey(mark))
                        vscoresH.Add(mark, 0.0);

                    vscoresH[mark] += item.Value;
                }

                Dictionary<string, double> jscoresH = new Dictionary<string, double>();
                foreach (KeyValuePair<string, double> item in kvp.Value.JMarginals)
                {
                    string mark = item.Key.Split('*')[0];
                    if (!jscoresH.ContainsKey(mark))
                        jscoresH.Add(mark, 0.0);

                    jscoresH[mark] += item.Value;
                }

                // Example: V names {A, B} and J name {C} put the name into blocks "A|C" and "B|C".
                foreach (KeyValuePair<string, double> vH in vscoresH)
                {
                    foreach (KeyValuePair<string, double> jH in jscoresH)
                    {
                        string key = vH.Key + "|" + jH.Key;
                        if (!blocks.ContainsKey(key))
                            blocks.Add(key, new HashSet<string>());

                        blocks[key].Add(kvp.Key);
                    }
                }
            }

            Semipartition<string> subd = new Semipartition<string>();
            foreach (var b in blocks)
                subd.AddBlock(b.Value);

            subd.PurgeSubblocks();

            return subd;
        }
    }
}
