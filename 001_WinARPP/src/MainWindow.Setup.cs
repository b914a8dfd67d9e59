/*
 * Sets up the main window and runs a parse of a whole sequence file. The constructor fills the
 * settings panel, reads a first RunInfo, prepares the file environment and hooks the completion
 * handlers. A parse click reads a FASTA/FASTQ file, builds a fresh RunInfo, opens the output and
 * error files and resets the shared result collections. It then splits the sequences into chunks
 * and starts one background thread per chunk. Those threads share summaryDict, auxDict, geneUsage
 * and exception_writer, so all of them must be set before the first thread starts. When the last
 * thread finishes, ThreadParseAllCompleted writes every output file and turns user input back on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Linq;
using System.Numerics;
using Microsoft.Win32;
using MMLib3;
using ARPPLib;
using TBKMath;
using Troschuetz.Random;
using WinARPP;

namespace WinARPP
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public static readonly DependencyProperty EnableUserInputProperty =
            DependencyProperty.Register("EnableUserInput", typeof(Boolean), typeof(MainWindow), new PropertyMetadata(true));

        /// <summary>
        /// Set from a worker thread when a posterior run ends, so the value is passed to the
        /// window's own thread.
        /// </summary>
        public bool EnableUserInput
        {
            get { return (bool)GetValue(EnableUserInputProperty); }
            set { Dispatcher.Invoke(() => SetValue(EnableUserInputProperty, value)); }
        }

        public PolynucleotideCollection<char> PC
        {
            get { return pc; }
            set { pc = value; }
        }

        private double zThreshold = -1.96;
        private bool doTest = true;
        private readonly object lockObject = new object();
        private readonly object computePosteriorLock = new object();
        private StringBuilder geneUsage;
        private bool getGeneUsageComplete;
        private double preParThreshold = 0.001;
        private PropertyChangedEventHandler propertyChanged;

        public MainWindow()
        {
            InitializeComponent();
            speciesComboBox.ItemsSource = Enum.GetValues(typeof(Species));
            speciesComboBox.SelectedItem = Species.Homo_sapiens;
            chainComboBox.ItemsSource = Enum.GetValues(typeof(ChainType));
            chainComboBox.SelectedIndex = 0;
            threadsBox.Text = Environment.ProcessorCount.ToString();
            // riGlobal gets a value here, so it is not null before the first run.
            riGlobal = readRunInfo();

            fileManager = new FileManager();
            fileManager.CreateEnvironment();

            if (Properties.Settings.Default.showStartMessage)
            {
                // The welcome window's DialogResult is its "show at startup" check box.
                Properties.Settings.Default.showStartMessage = new WelcomeWindow().ShowDialog() != false;
                // Save persists the user-scoped setting, so the welcome window is skipped at later
                // starts once its check box is cleared. A null dialog result counts as keeping it
                // on.
                Properties.Settings.Default.Save();
            }

            // These handlers are subscribed once for the window's lifetime; the completion handler
            // then runs on a worker thread, which is why it touches the UI only through
            // textBox1AppendText and EnableUserInput.
            OnParseCompleted += ThreadParseCompleted;
            OnParseAllcompleted += ThreadParseAllCompleted;
            OnComputePosteriorCompleted += ThreadComputePosteriorCompleted;
        }

        /// <summary>
        /// The run settings as the settings panel shows them; each run gets a new ID from the
        /// clock. Read through the window's thread, as demarginalize calls it from a worker thread.
        /// </summary>
        private RunInfo readRunInfo()
        {
            return Dispatcher.Invoke(() =>
            {
                RunInfo ri = new RunInfo();
                ri.Species = (Species)speciesComboBox.SelectedItem;
                ri.Chain = (ChainType)chainComboBox.SelectedItem;
                ri.ProbMutation = mutationProbabilityBox.AsDouble(0.05);
                // The fresh GapProbabilities object's own starting values are passed as the
                // fallbacks for the four gap boxes below.
                ri.GapProbabilities = new GapProbabilities();
                ri.GapProbabilities.OpenInsertionProbability = openInsertionBox.AsDouble(ri.GapProbabilities.OpenInsertionProbability);
                ri.GapProbabilities.ContinueInsertionProbability = continueInsertionBox.AsDouble(ri.GapProbabilities.ContinueInsertionProbability);
                ri.GapProbabilities.OpenDeletionProbability = openDeletionBox.AsDouble(ri.GapProbabilities.OpenDeletionProbability);
                ri.GapProbabilities.ContinueDeletionProbability = continueDeletionBox.AsDouble(ri.GapProbabilities.ContinueDeletionProbability);
                ri.ExcThreshold = exclusionThresholdBox.AsDouble(4.6);
                ri.NThreads = threadsBox.AsInt(Environment.ProcessorCount);
                ri.FlattenedLibraries = flattenedLibrariesCheckBox.IsChecked.Value;
                ri.SeekDDFusions = ddFusionsCheckBox.IsChecked.Value;
                // The ID has one-second resolution and names the run's output files through
                // SetOutputFiles, so runs started within the same second share an ID.
                ri.ID = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                return ri;
            });
        }

        /// <summary>
        /// Reads a FASTA or FASTQ file chosen in a dialog (null when cancelled); output then goes
        /// to the file's folder.
        /// </summary>
        private PolynucleotideCollection<char> readPolynucCollection(bool keepDuplicateNames)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Title = "Open FASTA/FASTQ file with IG sequence collection.";
            d.Filter = "sequence files|*.fasta;*.fas;*.fastq|all files|*.*";
            if (d.ShowDialog() != true)
                return null;
            outputPath = Path.GetDirectoryName(d.FileName);
            // The comparison is exact, so only a lower-case ".fastq" extension selects the FASTQ
            // reader; every other file goes to the FASTA reader, and keepDuplicateNames applies
            // only there.
            if (Path.GetExtension(d.FileName) == ".fastq")
            {
                format = SequenceFileFormat.FASTQ;
                return Reader.ReadFastq(d.FileName);
            }
            format = SequenceFileFormat.FASTA;
            return Reader.ReadFasta(d.FileName, keepDuplicateNames);
        }

        /// <summary>
        /// string.Empty when cancelled; otherwise output goes to the chosen file's folder.
        /// </summary>
        private string getArppSummaryFileName(string title)
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Title = title;
            d.Filter = "text files|*.txt|all files|*.*";
            if (d.ShowDialog() != true)
                return string.Empty;
            outputPath = Path.GetDirectoryName(d.FileName);
            return d.FileName;
        }

        /// <summary>
        /// Parses every sequence of a FASTA/FASTQ file on NThreads threads (parse_by_thread);
        /// ThreadParseAllCompleted writes the results into the run's output folder.
        /// </summary>
        private void parseButton_Click(object sender, RoutedEventArgs e)
        {
            PC = readPolynucCollection(false);
            if (pc == null)
                return;
            // The settings are read again so each parse gets a new ID and the panel's current
            // values, not those from window start-up.
            riGlobal = readRunInfo();
            riGlobal.FileName = pc.Name;
            riGlobal.NSequences = pc.Count;
            fileManager.SetOutputFiles(riGlobal.ID);
            // The error log stays open for the whole run. The completion handler closes it before
            // checking its length.
            exception_writer = File.CreateText(fileManager.ErrorLogFile);
            summaryDict = new Dictionary<string, ARPPSummary>();
            auxDict = new Dictionary<string, string>();
            // The check box is read here on the window thread because the completion handler,
            // running on a worker thread, cannot read WPF controls.
            getGeneUsageComplete = geneUsageCheckBox.IsChecked.Value;
            geneUsage = new StringBuilder();
            timer = Stopwatch.StartNew();
            progressBar1.Maximum = pc.Count;
            parsedCount = 0;
            // chunkSize = Count / NThreads + 1. For example, 10 sequences on 4 threads gives 3 per
            // chunk, so chunks of 3, 3, 3 and 1. With 8 sequences the size is also 3, giving 3, 3
            // and 2: only three threads.
            var pcSplit = pc_split(pc, pc.Count / riGlobal.NThreads + 1);
            // numActiveThread is set to the real chunk count before any thread starts, since that
            // count can be smaller than NThreads.
            numActiveThread = pcSplit.Length;
            textBox1.Text += "Parsing...";
            // Input is turned off for the whole run; ThreadParseAllCompleted turns it back on.
            EnableUserInput = false;
            foreach (var s in pcSplit)
                new Thread(parse_by_thread) { IsBackground = true }.Start(s);
        }

        /// <summary>
        /// Runs on the last parsing thread: writes the summaries, their VDJ alignments, the
        /// auxiliary information, the gene usage when asked for, the run log and the timing log;
        /// an empty error log is deleted.
        /// </summary>
        private void ThreadParseAllCompleted(object sender, EventArgs e)
        {
            // Closing the writer first flushes it, so the length test below sees everything
            // written to the error log.
            exception_writer.Close();
            using (var sw = File.CreateText(fileManager.SummaryFile))
            {
                sw.WriteLine(ARPPSummary.SummaryHeader());
                // Summaries come out in the dictionary's enumeration order, not in the input
                // file's order.
                foreach (ARPPSummary summary in summaryDict.Values)
                    sw.WriteLine(ARPPSummary.ToString(summary));
            }
            using (var sw = File.CreateText(fileManager.AlignmentFile))
            {
                foreach (ARPPSummary summary in summaryDict.Values)
                    sw.Write(summary.AlignmentFasta);
            }
            using (var sw = File.CreateText(fileManager.AuxiliaryInformationFile))
            {
                foreach (var aux in auxDict)
                    sw.WriteLine(aux.Key + "\t" + aux.Value);
            }
            if (getGeneUsageComplete)
                File.WriteAllText(Path.GetDirectoryName(fileManager.SummaryFile) + @"\GeneUsage.txt", geneUsage.ToString());
            // The elapsed time covers everything from the click up to this point, including
            // writing the files above.
            riGlobal.ElapsedTime = timer.Elapsed;
            File.AppendAllText(fileManager.RunLogFile, riGlobal.ToString());
            // Each run appends one tab-separated line of ID and elapsed time, so the timing file
            // builds up across runs.
            File.AppendAllText(fileManager.TimingFile, riGlobal.ID + "\t" + riGlobal.ElapsedTime + "\r\n");
            if (new FileInfo(fileManager.ErrorLogFile).Length == 0)
                File.Delete(fileManager.ErrorLogFile);
            else
                textBox1AppendText("Warning: Not all sequences were successfully parsed. Please see " + fileManager.ErrorLogFile + " for more information.\n");
            textBox1AppendText("done.\nOutput written to " + Path.GetDirectoryName(fileManager.SummaryFile) + "\n");
            // The setter passes the value to the window's thread, so it can be called here on the
            // worker thread.
            EnableUserInput = true;
        }

        /// <summary>
        /// Splits pc into consecutive chunks of chunkSize members; the last may be smaller.
        /// </summary>
        private PolynucleotideCollection<char>[] pc_split(PolynucleotideCollection<char> pc, int chunkSize)
        {
            var chunks = new List<PolynucleotideCollection<char>>();
            foreach (Polynucleotide<char> p in pc)
            {
                // A new chunk starts when there is none yet or the last one is full. For example,
                // 7 members with chunkSize 3 give chunks of 3, 3 and 1. An empty pc gives no
                // chunks.
                if (chunks.Count == 0 || chunks[chunks.Count - 1].Count == chunkSize)
                    chunks.Add(new PolynucleotideCollection<char>() { Name = pc.Name });
                chunks[chunks.Count - 1].AddMember(p);
            }
            return chunks.ToArray();
        }

        private class ProcessingPacket
        {
            public ARPPLib.RunInfo RI;
            public ARPPLib.CloneType CT;
            public PolynucleotideCollection<char> Query;
            public PolynucleotideCollection<char> HeavyChains;
            public PolynucleotideCollection<char> LightChains;
        }

        private class LikelihoodHolder
        {
            public double[][] VDN;
            public double[][] DJN;
            public double[] VDNScore;
            public double[] DJNScore;
            public double logLikelihood;
        }

        public delegate void ParseAllComletedEventHandler(object sender, EventArgs e);
        public delegate void ParseCompletedEventHandler(object sender, ParseCompletedEventArgs e);
        public delegate void computePosteriorCompletedEventHandler(object sender, EventArgs e);
    }
}
