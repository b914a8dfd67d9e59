/*
 * Sets up the folders and path strings the program writes to. CreateEnvironment must run first: it
 * ensures a scratch folder under the user's application-data folder and an output folder under the
 * user's documents folder, and it starts the run and timing logs with header lines. SetOutputFiles
 * then creates a per-run subfolder of OutputDirectory and points each result-file field into it.
 * Only the folders and the two log files are created here; the result files are only given paths.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ARPPLib
{
    public class FileManager
    {
        public string OutputDirectory;
        public string RunLogFile;
        public string TimingFile;
        public DirectoryInfo ScratchDirectory;

        public string AlignmentFile;
        public string MutationsFile;
        public string SummaryFile;
        public string SuperclanFile;
        public string ErrorLogFile;

        /// <summary>
        /// Holds the per-run subfolder built by SetOutputFiles, kept apart from the public
        /// OutputDirectory root.
        /// </summary>
        string outputDirectory;
        public string AuxiliaryInformationFile;

        public void CreateEnvironment()
        {
            if (!File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ARPPTemp"))
            {
                ScratchDirectory = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ARPPTemp");
            }
            else
            {
                ScratchDirectory = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ARPPTemp");
            }
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (!Directory.Exists(docs + @"\Cloanalyst"))
            {
                try
                {
                    OutputDirectory = Directory.CreateDirectory(docs + @"\Cloanalyst").FullName;
                }
                catch
                {
                    MessageBox.Show("Could not create necessary output file.");
                }
            }
            else
            {
                OutputDirectory = docs + @"\Cloanalyst";
            }

            RunLogFile = OutputDirectory + @"\CloanalystLog.txt";
            // Headers are written only when a log file is absent, so an existing log keeps its
            // contents.
            if (!File.Exists(RunLogFile))
            {
                File.WriteAllText(RunLogFile, RunInfo.Header);
            }
            TimingFile = OutputDirectory + @"\TimingLog.txt";
            if (!File.Exists(TimingFile))
            {
                File.WriteAllText(TimingFile, "RunID\tTotalTime\r\n");
            }
        }

        public void SetOutputFiles(string identifier)
        {
            outputDirectory = OutputDirectory + @"\" + identifier;
            // Directory.CreateDirectory does nothing if the folder already exists, so reusing an
            // identifier reuses that run's folder.
            Directory.CreateDirectory(outputDirectory);
            SummaryFile = outputDirectory + @"\RearrangementSummaries.txt";
            MutationsFile = outputDirectory + @"\Mutations.txt";
            AlignmentFile = outputDirectory + @"\VDJAlignments.fasta";
            ErrorLogFile = outputDirectory + @"\ErrorLog.txt";
            SuperclanFile = outputDirectory + @"\Superclans.txt";
            AuxiliaryInformationFile = outputDirectory + @"\AuxilliaryInformation.txt";
        }
    }
}
