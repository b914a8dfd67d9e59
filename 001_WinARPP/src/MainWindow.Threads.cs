/*
 * Runs the window's background work on a collection of input sequences. The collection is split
 * into partitions, and each partition goes to its own background thread. One path parses each
 * sequence into ARPP summaries. The other builds a running mean of per-sequence posteriors on
 * rearrangement parameters and then marginalizes and demarginalizes them through files under
 * outputPath. Each worker reports back through an event. The completion handlers count down the
 * shared numActiveThread so that only the last finishing worker starts the follow-up step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using ARPPLib;
using MMLib3;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;

using Microsoft.Win32;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Diagnostics;
using TBKMath;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // worker needs this too. 
        #region reading and writing from files with priors and candidate sequences
        private PolynucleotideCollection<char> pc;
        /// <summary>
        /// Filled only by ThreadParseCompleted with the results of each worker, keyed by sequence
        /// name.
        /// </summary>
        private Dictionary<string, ARPPSummary> summaryDict;
        private Dictionary<string, string> auxDict;
        private Dictionary<String, double> mFreq;

        private SequenceFileFormat format;
        private bool writeMutationData;
        private String outputPath;
        DirectoryInfo outPath;

        private ClonotypeAssigner ca;
        private CloneManager cm;

        private RunInfo riGlobal;
        private FileManager fileManager;

        /// <summary>
        /// Shared by every parse worker, so parse_by_thread writes to it only while holding
        /// lockObject.
        /// </summary>
        private StreamWriter exception_writer;

        // when did the thing start
		private Stopwatch timer;

        private PMFOnRearrangementParameters prior;
        private PMFOnRearrangementParameters priorPMF;
        private PMFOnRearrangementParameters grandPMF;
        #endregion

        private double processedCount;
        private int _parsedCount;
        /// <summary>
        /// Every set calls Dispatcher.Invoke synchronously, so a worker thread waits here until the
        /// UI thread has moved the progress bar.
        /// </summary>
        private int parsedCount
        {
            get { return _parsedCount; }
            set
            {
                _parsedCount = value;
                // the only time we use this program is on newer computers, and we can afford this overhead to keep the code more streamlined. 
                progressBar1.Dispatcher.Invoke(new Action(() => { progressBar1.Value = value; } ));
            }
        }

        #region synchronized writing to textbox
        private void textBox1AppendText(string text)
        {
            // Invoke blocks the calling thread until the text is appended, unlike textbox_write,
            // which queues the update and returns.
            textBox1.Dispatcher.Invoke(new Action(() => { textBox1.Text += text; }));
        }
        #endregion

        /// <summary>
        /// The current ParseController to be used for parsing sequences.
        /// </summary>
        private ParseController<byte> ParseController
        {
			get
			{
                // Built lazily on first use and cached, and built again when the run's chain or
                // species has changed or pc is longer than it was built for. Its maximum sequence
                // length comes from pc at that moment, and it is 0 if pc is still null.
                if (_parse_controller == null || _parse_controller.Chain != riGlobal.Chain || _parse_controller.SourceSpecies != riGlobal.Species
                    || (pc != null && pc.MaxLength > _parse_controller_max_seq))
                {
                    // Gap scores and the Kimura model are rebuilt from riGlobal each time the
                    // controller is rebuilt.
                    GapScores gs = new GapScores(riGlobal.GapProbabilities);
                    int max_seq = 0;
                    if (pc != null)
                        max_seq = pc.MaxLength;
                    _parse_controller_max_seq = max_seq;
                    // kModel and comparer are kept in fields so the posterior workers can later
                    // change comparer.Distance on the instance the controller uses.
                    double d = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);
                    kModel = new KimuraEvolutionModel(d, new double[] { 2 });
                    comparer = new ByteComparerGeneric(kModel, gs);

                    _parse_controller = new ParseController<byte>(
                        max_seq, 
                        riGlobal.ProbMutation, 
                        riGlobal.ExcThreshold, 
                        riGlobal.ExcThreshold, 
                        riGlobal.ExcThreshold, 
                        riGlobal.Chain, 
                        riGlobal.Species,
                        comparer,
                        riGlobal.FlattenedLibraries,
                        riGlobal.SeekDDFusions);
                }
                return _parse_controller;
			}
		}
		private ParseController<byte> _parse_controller;
		private int _parse_controller_max_seq;
		private KimuraEvolutionModel kModel;
		private ByteComparerGeneric comparer;

        /// <summary>
        /// Begin the posterior computation process by splitting up the input sequences into thread-specific
        /// partitions and handling these partitions.
        /// </summary>
        private void computePosteriorOnRearrangmentParameters()
        {
			// Reading the property here, on the UI thread, builds the controller before any worker
			// starts. Workers then get this cached instance as long as riGlobal's chain and
			// species and the pc field stay unchanged.
			ParseController<byte> pc1 = this.ParseController;

            // this is not of relevance on flattened libraries. 
            priorPMF = GeneSegmentLibraryBuilder.ComputeUniformPrior(pc1.GeneSegmentLibraries);
            PMFOnRearrangementParameters pmf = GeneSegmentLibraryBuilder.ComputeUniformPrior(pc1.GeneSegmentLibraries);
            // set up arrays for computing empirical Bayesian prior
            grandPMF = new PMFOnRearrangementParameters();
            // grandPMF starts with empty VDN and DJN dictionaries, so the first worker result is
            // combined with priorPMF instead.
            grandPMF.VDNPMF = new Dictionary<string, double>();
            grandPMF.DJNPMF = new Dictionary<string, double>();

            // reset parsed count
            processedCount = 0;
            progressBar1.Value = 0;
            // The maximum is the total sequence count, while processedCount rises only for
            // sequences that yield a posterior, so the bar can stop short of full.
            progressBar1.Maximum = pc.Count;

            // initialize recombinator
            Recombinator<byte, byte> recomb = new Recombinator<byte, byte>(riGlobal.ExcThreshold);
            // how many threads to be used
            int numThreads = riGlobal.NThreads;
            // Integer division plus one keeps chunkSize at least 1; with 10 sequences and 4
            // threads it is 10 / 4 + 1 = 3.
            int chunkSize = pc.Count / numThreads + 1;

            var pcSplit = pc_split(pc, chunkSize);
            // Set to the real number of partitions before any thread starts, so a worker that
            // finishes early cannot bring the count to zero.
            numActiveThread = pcSplit.Length;

            textBox1.Text += "Computing posteriors on RPs...";
            // Input stays disabled until ThreadComputePosteriorCompleted runs for the last worker.
            EnableUserInput = false;

            for (int i = 0; i < pcSplit.Length; i++)
            {
                PolynucleotideCollection<char> s = pcSplit[i];
                // Background threads do not keep the process alive if the window closes mid-run.
                new System.Threading.Thread(computePosteriorOnRearrangmentParametersByThread) { IsBackground = true }.Start(s);
            }
        }

        private void computePosteriorOnRearrangmentParametersByThread(object threadContext)
        {
            // This pc is the thread's partition and hides the field holding the whole collection.
            PolynucleotideCollection<char> pc = (PolynucleotideCollection<char>)threadContext;

            // all the pipeline things, so it can be simple. 
            ParseController<byte> pc1 = this.ParseController;

            // this doesn't get used for flattened libraries. 
            PMFOnRearrangementParameters pmf = GeneSegmentLibraryBuilder.ComputeUniformPrior(pc1.GeneSegmentLibraries);
            Recombinator<byte, byte> recomb = new Recombinator<byte, byte>(riGlobal.ExcThreshold);
            // Holds the two weights of the running mean; it is only written inside
            // computePosteriorLock.
            double[] aggregateArray = new double[2];

            // If this is the first computation, we set the overandpm/ pmf estimates to the prior

            // begin iteration.
            foreach (Polynucleotide<char> p in pc)
            {
                try
                {
                    var charB = Converter.ToPolynucleotideByte(p);
                    ParsedARFactors<byte, byte> ar;
                    // The comparer and the parse engine are shared by all threads through
                    // ParseController, so each thread aligns and parses under its lock.
                    lock (pc1)
                    {
                        // The distance is reset to the run-wide mutation rate before aligning,
                        // because the previous sequence left it at its own rate.
                        comparer.Distance = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);
                        // align to VH

                        PolynucleotidePair<byte, byte> pp = pc1.AlignToVH(charB);
                        // The substitution count of the V alignment gives this sequence's own
                        // mutation estimate.
                        MutationList ml = MutationFinder.GetMutations(pp, 0, 0, 0);
                        // AddOne
                        double mutProb = ((double)ml.TotalSubstitutions + 1) / ((double)ml.TotalBases + 25);
                        // Each thread sets Distance from its own sequence and then parses.
                        comparer.Distance = JCEvolutionModel.ProbabilityToDistance(mutProb);
                        ar = pc1.Parse(charB, riGlobal.Chain);
                    }

                    Polynucleotide<double[]> forIC = Converter.ToPolynucleotidePMF(charB);
                    // The score array is taken before Normalize changes forIC in place.
                    double[] normFactors = LikelihoodByteComparer.ScoreArray(forIC);
                    Utilities.Normalize(forIC);
                    recomb.ComputeLogLikelihood(ar, normFactors, forIC);
                    // A read with no candidate rearrangement has no posterior: like a failing
                    // sequence it is left out of processedCount and grandPMF.
                    if (recomb.LogLikelihoods.Count == 0)
                        continue;
                    // Each sequence's posterior starts from priorPMF, the uniform prior, not from
                    // the running grandPMF.
                    pmf = RearrangementParameters.ComputePosteriorsOnRearragementParameters(recomb.LogLikelihoods, priorPMF);

                    lock (computePosteriorLock)
                    {
                        processedCount += 1;
                        // With n sequences processed, the old mean gets weight (n-1)/n and the new
                        // posterior 1/n; at n = 4 these are 0.75 and 0.25.
                        aggregateArray[0] = (processedCount - 1) / processedCount;
                        aggregateArray[1] = 1 / processedCount;
                        // At n = 1 the weights are 0 and 1, and priorPMF stands in for the
                        // still-empty grandPMF.
                        if (processedCount < 2)
                            grandPMF = PMFOnRearrangementParameters.WeightedMean(priorPMF, pmf, aggregateArray);
                        else grandPMF = PMFOnRearrangementParameters.WeightedMean(grandPMF, pmf, aggregateArray);
                        // CreateText truncates, so the file only ever holds the latest count.
                        using (StreamWriter progressFile = File.CreateText(outputPath + "\\progress.txt"))
                        {
                            progressFile.WriteLine(processedCount);
                        }
                    }

                    parsedCount = (int)processedCount;
                }
                catch (Exception)
                {
                    // MessageBox.Show blocks this worker until the box is closed, then the loop
                    // moves on to the next sequence.
                    MessageBox.Show("Exception thrown in ComputePosteriorOnRearrangmentParameters.");
                }
            }
			// might be kind of an overkill.
			this.OnComputePosteriorCompleted(this, new EventArgs());
        }

		/// <summary>
		/// For use with asynchronous programming model.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		public void ThreadComputePosteriorCompleted(object sender, EventArgs args)
		{
            // decrement the counter.
			// if there are remaining threads, don't process.
			if (Interlocked.Decrement(ref numActiveThread) > 0)
				return;
			
			// we proceed to print it out, and then further process it.
            textBox1AppendText("done.\n");
			// Only the last worker reaches this point, after every thread has folded its results
			// into grandPMF.
			using (StreamWriter priorWriter = File.CreateText(outputPath + "\\RearrangementParametersPosteriorPMFs.txt"))
			{
				priorWriter.Write(PMFOnRearrangementParameters.Write(grandPMF));
			}
			using (StreamWriter priorWriter = File.CreateText(outputPath + "\\NsPosteriorPMFs.txt"))
			{
				priorWriter.Write(PMFOnRearrangementParameters.WriteNs(grandPMF));
			}

            // Reads the posterior file written just above, so it must run after those writes.
            processPostComputePosterior();

            EnableUserInput = true;
		}

        void processPostComputePosterior()
        {
            string pmfFileOnRP = outputPath + "\\RearrangementParametersPosteriorPMFs.txt";
            textBox1AppendText("marginalize over alleles...");
            // marginalizeOverAlleles and marginalizeOverGenes both receive the same
            // RearrangementParametersPosteriorPMFs.txt path.
            marginalizeOverAlleles(pmfFileOnRP);
            string pmfFileOfRearrangements = outputPath + "\\RearrangementParametersPosteriorPMFs.txt";
            textBox1AppendText("marginalize over genes...");
            marginalizeOverGenes(pmfFileOfRearrangements);

            string gsPMFFileName = outputPath + "\\GeneSegmentPMF.txt";
            string vVGenePMFFileName = outputPath + "\\RVOnVPMFOverGenes.txt";
            string jJGenePMFFileName = outputPath + "\\RJOnJPMFOverGenes.txt";
            string dDGenePMFFileName = outputPath + "\\RDOnDPMFOverGenes.txt";
            textBox1AppendText("demarginalizing...");
            // The four file names passed to demarginalize all sit under outputPath.
            demarginalize(gsPMFFileName, vVGenePMFFileName, jJGenePMFFileName, dDGenePMFFileName);

        }

        #region whatever2
        /// <summary>
        /// Aligns every sequence in the pc field to VH with the shared controller.
        /// </summary>
        private List<PolynucleotidePair<byte, byte>> alignToVH()
        {
            List<PolynucleotidePair<byte, byte>> ppl = new List<PolynucleotidePair<byte, byte>>();
			ParseController<byte> pc1 = this.ParseController;
            foreach (Polynucleotide<char> p in pc)
            {
                try
                {
                    Polynucleotide<byte> charB = Converter.ToPolynucleotideByte(p);
					ppl.Add(pc1.AlignToVH(charB));
                }
                catch (Exception e)
                {
					// A failing sequence is logged and skipped, so the list can be shorter than
					// pc, and its positions need not match pc's.
					exception_writer.WriteLine("Exception occurred on item " + p.Name);
					exception_writer.WriteLine("Exception message: " + e.Message);
					exception_writer.WriteLine("Stack Trace: " + e.StackTrace);
					exception_writer.WriteLine();
                }
            }
            return ppl;
        }
        #endregion

        #region useless stuff, apparently.
        /// <summary>
        /// Infers rearrangement parameters for one sequence at a time and scores each pair with
        /// testKinship. It returns two tab-separated texts: clone assignments as collection, clone
        /// index and name, and pair scores as collection, name pair and score.
        /// </summary>
        private string[] compareRearrangPars(PolynucleotideCollection<char> pc, 
            PMFOnRearrangementParameters prior)
        {
            double mu = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);

            UCAInferrer uInf = new UCAInferrer(riGlobal, new KimuraEvolutionModel(mu, new double[] { 2 }), prior, null);
            List<ScoreKeeper<RearrangementParameters>> rList = new List<ScoreKeeper<RearrangementParameters>>();
            List<String> nameList = new List<String>();

            foreach (Polynucleotide<char> ch in pc)
            {
                PolynucleotideCollection<char> pct = new PolynucleotideCollection<char>();
                pct.AddMember(ch);
                // IsChecked is read from a WPF control, so this method must run on the UI thread.
                // The cast from bool? throws if the box is indeterminate.
                uInf.Process(pct, mu, riGlobal.FlattenedLibraries, (bool)quickTreeCheckBox.IsChecked);
                if (riGlobal.Chain == ChainType.Heavy)
                {
                    rList.Add(uInf.HRearrParams);
                }
                else
                {
                    rList.Add(uInf.LRearrParams);
                }
                nameList.Add(ch.Name);
            }
            Dictionary<string, double> rDict = new Dictionary<string, double>();
            // Only pairs with i < j are scored, so each unordered pair is stored once under the
            // key "nameI\tnameJ". Two sequences with the same name make rDict.Add throw.
            for (int i=0; i<rList.Count; i++)
            {
                for (int j = i+1; j < rList.Count; j++)
                {
                    String joinKey = nameList[i] + "\t" + nameList[j];
                    rDict.Add(joinKey, testKinship(rList[i], rList[j], prior));
                }
            }
            List<List<String>> cloneList = clonesFromRearrangmentTests(rDict, nameList);
            StringBuilder SB = new StringBuilder();
            for (int i=0; i<cloneList.Count; i++)
            {
                foreach (String str in cloneList[i])
                {
                    SB.Append(pc.Name + "\t" + i.ToString() + "\t" + str + "\n");
                }
            }
            StringBuilder S2 = new StringBuilder();
            foreach (KeyValuePair<string, double> kvp in rDict)
            {
                S2.Append(pc.Name + "\t" + kvp.Key + "\t" + kvp.Value + "\n");
            }
            return new string[]{SB.ToString(), S2.ToString()};
        }

        /// <summary>
        /// Greedy grouping. Each name, in list order, joins the first class in which every member
        /// that has a recorded score with it has score + thresh ≤ 0, and pairs missing from the
        /// dictionary do not block. Otherwise the name starts a new class.
        /// </summary>
        private List<List<String>> clonesFromRearrangmentTests(Dictionary<String, double> deltaMDL, List<String> names)
        {
            double thresh = 0;
            List<List<String>> cloneClasses = new List<List<string>>();
            foreach (String key in names)
            {
                bool match = false;
                for (int i=0; i<cloneClasses.Count; i++)
                {
                    //check if it is in the class. 
                    bool fit = true;
                    foreach (String str in cloneClasses[i])
                    {
                        // The pair may be stored in either order, so both keys are tried. For A,
                        // B, C with A–B = -1, A–C = -1 and B–C = 2, C fails on B and forms its own
                        // class.
                        if (deltaMDL.ContainsKey(str + "\t" + key))
                        {
                            if (deltaMDL[str + "\t" + key] + thresh <= 0)
                                continue;
                            else
                            {
                                fit = false;
                                break;
                            }
                        }
                        else if (deltaMDL.ContainsKey(key + "\t" + str))
                        {
                            if (deltaMDL[key + "\t" + str] + thresh <= 0)
                                continue;
                            else
                            {
                                fit = false;
                                break;
                            }
                        }
                    }
                    if (fit)
                    {
                        cloneClasses[i].Add(key);
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    cloneClasses.Add(new List<string>());
                    cloneClasses.Last<List<string>>().Add(key);
                }

            }
            // report that, 
            return cloneClasses;
        }
            
        #endregion

        public event ParseCompletedEventHandler OnParseCompleted;
        public event ParseAllComletedEventHandler OnParseAllcompleted;
        public event computePosteriorCompletedEventHandler OnComputePosteriorCompleted;

        #region parse_by_thread and deal with funslag
        /// <summary>
        /// Parses one partition with a controller of its own and collects summaries and auxiliary
        /// text in local dictionaries, which are handed over once through OnParseCompleted.
        /// </summary>
        private void parse_by_thread(object threadContext)
        {
            PolynucleotideCollection<char> pc = (PolynucleotideCollection<char>)threadContext;

			// bad practice!!! Its static property is being set.
			ClanHelper<byte, byte>.Threshold = this.preParThreshold;

            // I don't have a mutex here because if threading is being done properly then I shouldn't have to!
            var summaryList = new Dictionary<string, ARPPSummary>();
            var auxInfoList = new Dictionary<string, string>();

			// This one threshold is passed three times to the controller and is also used for the
			// summary.
			double thresh = riGlobal.ExcThreshold;
            // Each thread parses with a controller of its own, made from this run's settings: a
            // ParseEngine reuses one aligner and comparer across calls.
            GapScores gs = new GapScores(riGlobal.GapProbabilities);
            double d = JCEvolutionModel.ProbabilityToDistance(riGlobal.ProbMutation);
            ByteComparerGeneric threadComparer = new ByteComparerGeneric(new KimuraEvolutionModel(d, new double[] { 2 }), gs);

            // The maximum length is this partition's longest sequence, not the whole collection's.
            ParseController<byte> pc1 = new ParseController<byte>(
                pc.MaxLength,
                riGlobal.ProbMutation,
                thresh,
                thresh,
                thresh,
                riGlobal.Chain,
                riGlobal.Species,
                threadComparer,
                riGlobal.FlattenedLibraries,
                riGlobal.SeekDDFusions);
            foreach (Polynucleotide<char> p in pc)
            {
                try
                {
                    Polynucleotide<byte> charB = Converter.ToPolynucleotideByte(p);
					ParsedARFactors<byte, byte> fac = pc1.Parse(charB, riGlobal.Chain);
                    ARPPSummary arppsum = ARPPSummary.GetSummary(fac, thresh, false);
                    arppsum.QueryName = charB.Name;
                    // Add throws on a name repeated within the partition. The catch then logs it,
                    // and no auxiliary entry is stored for that name.
                    summaryList.Add(charB.Name, arppsum);
                    auxInfoList.Add(charB.Name, fac.AuxiliaryInformation);
                    // Gene usage lines are collected only when getGeneUsageComplete is set. The
                    // shared geneUsage builder is the lock, so lines from different threads do not
                    // interleave.
                    if (getGeneUsageComplete)
                    {
                        lock (geneUsage)
                        {
                            geneUsage.Append(charB.Name + "\t" + ClanHelper<byte,byte>.WriteGeneUseageInfo(arppsum.GeneSegmentMarginals) + "\n");
                        }
                    }
                }
                catch (Exception e)
                {
                    lock (lockObject)
                    {
                        exception_writer.WriteLine("Exception occurred on item " + p.Name);
                        exception_writer.WriteLine("Exception message: " + e.Message);
                        exception_writer.WriteLine("Stack Trace: " + e.StackTrace);
                        exception_writer.WriteLine();
                    }
                }
                // The count rises for failed sequences too, unlike in the posterior path, so the
                // progress bar reaches pc.Count.
                lock (lockObject)
                {
                    parsedCount += 1;
                }
            }
            var parseCompletedEventArgs = new ParseCompletedEventArgs(summaryList, auxInfoList);
            OnParseCompleted(this, parseCompletedEventArgs);
        }

        /// <summary>
        /// Counts the workers still running. The posterior path decrements it with Interlocked, and
        /// the parse path decrements it under lockObject.
        /// </summary>
        int numActiveThread;

        /// <summary>
        /// Merges one worker's results into the shared dictionaries and decrements the active count
        /// in the same lock. A name already present from another partition makes Add throw.
        /// </summary>
        public void ThreadParseCompleted(object sender, ParseCompletedEventArgs p)
        {
            int remaining;
            lock (lockObject)
            {
                foreach (KeyValuePair<string, ARPPSummary> entry in p.Summary)
                {
                    summaryDict.Add(entry.Key, entry.Value);
                }
                foreach (KeyValuePair<string, string> entry in p.AuxInfo)
                {
                    auxDict.Add(entry.Key, entry.Value);
                }
                numActiveThread -= 1;
                remaining = numActiveThread;
            }

            // remaining was read inside the lock, so only one caller sees zero and raises
            // OnParseAllcompleted, with null arguments.
            if (remaining == 0)
                OnParseAllcompleted(this, null);
        }
        #endregion

        private void textbox_write(string text)
        {
            // BeginInvoke returns at once and runs the append at Background priority, after the
            // dispatcher's higher-priority work.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)delegate()
                {
                    textBox1.Text += text;
                });
        }
    }
}
