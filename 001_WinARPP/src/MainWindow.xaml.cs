/*
 * A partial WPF window class whose buttons run analyses on sequence collections: duplicate
 * removal, CDR3 hydrophobicity profiles, kinship scoring between sequences, grouping of paired
 * light chains inside heavy-chain clones, searches for kin by Z score, and matching of two
 * clonotype files. The handlers share state through fields: the loaded collection pc (set through
 * PC), outputPath, riGlobal, the clone manager cm and the log text box textBox1. Most handlers set
 * outputPath from the folder of the first chosen input before writing output there. GetClones
 * supplies the per-chain grouping used by AssignPairsToClones, and retrieveCloneMembers depends on
 * cm having been loaded by openClonotypesButton_Click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.ComponentModel;

using System.Collections.ObjectModel;
using System.IO;

using System.Runtime.CompilerServices;

using ARPPLib;
using MMLib3;
using TBKMath;

namespace WinARPP
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Removes exact duplicate sequences from the loaded collection, replaces it with a
        /// collection of exemplars, writes a log of which sequences each exemplar absorbed, and
        /// saves the exemplars as FASTA.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // A collection is loaded on demand; if the read still leaves pc null, the handler
            // stops before showing any dialog.
            if (pc == null)
            {
                PC = readPolynucCollection(false);
                if (pc == null)
                    return;
            }
            // The log destination is chosen before any work is done, so cancelling leaves the
            // loaded collection untouched.
            Microsoft.Win32.SaveFileDialog SFD = new Microsoft.Win32.SaveFileDialog();
            SFD.Title = "Save duplicate removal log.";
            SFD.Filter = "text files|*.txt|all files|*.*";
            SFD.FileName = pc.Name + "-DRL.txt";
            if (!SFD.ShowDialog().Value)
                return;

            // Grouping must run on the old collection, before it is replaced below, because
            // removeDuplicates iterates pc.
            Dictionary<Polynucleotide<char>, List<Polynucleotide<char>>> dict = removeDuplicates();

            // The name is saved first because the replacement collection carries the old name plus
            // a "-uniques" suffix.
            string collName = pc.Name;
            PC = new PolynucleotideCollection<char>(); 

            pc.Name = collName + "-uniques";
            foreach (Polynucleotide<char> key in dict.Keys)
            {
                // Each exemplar's name gets the size of its group appended: an exemplar with two
                // duplicates, "s1", becomes "s1.3".
                key.Name = key.Name + "." + (dict[key].Count + 1).ToString();
                pc.AddMember(key);
            }
            // Save duplicate removal log
            using (StreamWriter SW = File.CreateText(SFD.FileName))
            {
                // The log is written after the renaming, so exemplar lines show the suffixed names
                // while "includes" lines show the duplicates' unchanged names.
                foreach (Polynucleotide<char> key in dict.Keys)
                {
                    SW.WriteLine("exemplar" + "\t" + key.Name);
                    foreach (Polynucleotide<char> elem in dict[key])
                        SW.WriteLine("includes" + "\t" + elem.Name);
                }
            }
            // Save the resulting collection as a fasta file.
            Writer.WriteFasta(pc, outputPath + "\\" + pc.Name + ".fasta");
            // The FASTA goes to outputPath, which may be a different folder from the one chosen
            // for the log.
            textBox1.Text += "Collection saved to " + outputPath + "\\" + pc.Name + ".fasta\n";

        }
        /// <summary>
        /// Builds a map from each exemplar to the sequences that share its sequence, in one pass
        /// over pc.
        /// </summary>
        private Dictionary<Polynucleotide<char>, List<Polynucleotide<char>>> removeDuplicates()
        {
            Dictionary<Polynucleotide<char>, List<Polynucleotide<char>>> uniqueDict = new Dictionary<Polynucleotide<char>, List<Polynucleotide<char>>>();

            bool foundIdenticalSequence;
            // Each sequence is compared with every exemplar found so far, so the work grows with
            // sequence count times exemplar count.
            foreach (Polynucleotide<char> sequence in pc)
            {
                foundIdenticalSequence = false;
                foreach (Polynucleotide<char> repSeq in uniqueDict.Keys)
                {
                    // The first exemplar with the same sequence takes the sequence, and the break
                    // stops further comparisons.
                    if (Utilities.HaveTheSameSequence(sequence, repSeq))
                    {
                        uniqueDict[repSeq].Add(sequence);
                        foundIdenticalSequence = true;
                        break;
                    }
                }
                // A sequence that matches no exemplar becomes a new exemplar with an empty list,
                // so the earliest occurrence of each sequence in collection order is the one kept.
                if (!foundIdenticalSequence)
                    uniqueDict.Add(sequence, new List<Polynucleotide<char>>());
            }
            return uniqueDict;
        }

        /// <summary>
        /// Translates each rearrangement's CDR3 and writes a table of per-residue hydrophobicity,
        /// one column per query and one row per CDR3 position.
        /// </summary>
        private void KDButton_Click(object sender, RoutedEventArgs e)
        {
            string inFile = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
            if (inFile == string.Empty)
                return;

            // Output is written beside the summaries file.
            outputPath = Directory.GetParent(inFile).ToString();
            ARPPSummaryCollection rearrangements = ARPPSummaryCollection.Read(inFile);
            Dictionary<string, double[]> summaries = new Dictionary<string, double[]>();
            int longestCDR3 = 0;
            for (int i = 0; i < rearrangements.Count; i++)
            {

                string CDR3 = rearrangements[i].CDR3;
                // Only CDR3s whose nucleotide length is a multiple of three are translated; a
                // 36-nt CDR3 gives 12 residues and a 12-value profile.
                if (CDR3.Length % 3 == 0)
                {
                    string aa = Translator.Translate(CDR3);
                    // The longest translated CDR3 sets the number of table rows written below.
                    if (aa.Length > longestCDR3)
                        longestCDR3 = aa.Length;
                    double[] profile = PolypeptideProperties.ComputeHydrophobicityProfile(aa);
                    // Adding a QueryName that is already in the dictionary throws, so query names
                    // in the summaries must be distinct.
                    summaries.Add(rearrangements[i].QueryName, profile);
                }
                else
                    summaries.Add(rearrangements[i].QueryName, new double[0]);
            }
            // Queries whose CDR3 was not translated still get a column, but every cell in it is
            // blank.
            using (StreamWriter SW = File.CreateText(outputPath + "\\HydrophobicitiesProfiles.txt"))
            {
                SW.Write("CDR3.Position");
                foreach (string name in summaries.Keys)
                    SW.Write("\t" + name);
                SW.WriteLine();
                // With a longest CDR3 of 12 residues, rows 0 through 11 are written; a shorter
                // profile leaves blank cells below its last value.
                for (int j = 0; j < longestCDR3; j++)
                {
                    SW.Write(j);
                    foreach (KeyValuePair<string, double[]> kvp in summaries)
                    {
                        if (kvp.Value.Length > j)
                            SW.Write("\t" + kvp.Value[j]);
                        else
                            SW.Write("\t");
                    }
                    SW.WriteLine();
                }
            }
            textBox1.Text += "Done.\n";
     
        }


        /// <summary>
        /// Scores how much two sequences gain from being explained together: the getUCA score of
        /// the pair minus the getUCA scores of each sequence alone.
        /// </summary>
        private double testKinship(Polynucleotide<char> p1, Polynucleotide<char> p2, PMFOnRearrangementParameters prior)
        {
            PolynucleotideCollection<char> coll = new PolynucleotideCollection<char>();
            coll.AddMember(p1);
            coll.AddMember(p2);
            double score = getUCA(coll, prior);
            // After removal the collection holds only p2, so this call scores p2 alone.
            coll.RemoveMember(p1.Name);
            double p1Score = getUCA(coll, prior);
            // The collection is rebuilt to hold only p1 for the third score.
            coll.RemoveMember(p2.Name);
            coll.AddMember(p1);
            double p2Score = getUCA(coll, prior);
            // Both single scores are subtracted, so their order does not change the result; with
            // pair score -10 and single scores -4 and -5, kin is -1.
            double kin = score - p1Score - p2Score;
            return kin;
        }

        /// <summary>
        /// Runs compareRearrangPars on each clan and writes its first report string to one file and
        /// its second to another, both in outputPath.
        /// </summary>
        private void testKinship(List<PolynucleotideCollection<char>> clans, PMFOnRearrangementParameters prior)
        {
            StringBuilder cloans = new StringBuilder();
            StringBuilder report = new StringBuilder();
            foreach (PolynucleotideCollection<char> clan in clans)
            {
                string[] reports = compareRearrangPars(clan, prior);
                cloans.Append(reports[0]);
                report.Append(reports[1]);
            }
            // CreateText replaces any existing report files of these names.
            using (StreamWriter SW = File.CreateText(outputPath + "\\ClonesFromKinship.txt"))
            {
                SW.Write(cloans.ToString());
            }
            using (StreamWriter SW = File.CreateText(outputPath + "\\KinshipAnalysis.txt"))
            {
                SW.Write(report.ToString());
            }
        }

        /// <summary>
        /// Reads several FASTA files, each treated as one clan, picks a prior on rearrangement
        /// parameters, and runs the clan-level kinship analysis.
        /// </summary>
        private void testKinshipButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title = "Select all fasta files to be analyzed for kinship.";
            FD.Filter = "FASTA files|*.fasta|all files|*.*";
            FD.Multiselect = true;
            if (!FD.ShowDialog().Value)
                return;
            string[] inFiles = FD.FileNames;
            if (inFiles.Length == 0)
                return;
            // Output goes to the folder of the first selected file.
            outputPath = Directory.GetParent(inFiles[0]).FullName;

            // Read all clans.
            List<PolynucleotideCollection<char>> clans = new List<PolynucleotideCollection<char>>();
            foreach (string inputFile in inFiles)
            {
                PolynucleotideCollection<char> clan = Reader.ReadFasta(inputFile, false);
                // Names are adjusted before analysis, as they are in readFilesForProcessing.
                MakeSafeForNodeName(clan);
                clans.Add(clan);
            }
            // Test kinship and write report.
            {
                // The run settings are read before the uniform prior is built from their chain.
                riGlobal = readRunInfo();
                PMFOnRearrangementParameters prior = new PMFOnRearrangementParameters();
                FD = new Microsoft.Win32.OpenFileDialog();
                FD.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
                FD.Filter = "text files|*.txt|all files|*.*";
                FD.Multiselect = false;
                // The prior comes from a file when one is chosen; cancelling builds a uniform
                // prior from the gene segment libraries instead.
                if (FD.ShowDialog().Value)
                    prior = PMFOnRearrangementParameters.Read(FD.FileName);
                else
                    prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);

                testKinship(clans, prior);
                textBox1.Text += "Done.\n";
            }
        }
        /// <summary>
        /// For each heavy-chain clone in an assignments file, gathers the light chains paired with
        /// its members, separates them into kappa and lambda, subgroups each chain with GetClones,
        /// and appends the results to CompleteCloneAssignment.txt in a "clones" subfolder.
        /// </summary>
        public void AssignPairsToClones()
        {
            Dictionary<string, string> pairsDict = new Dictionary<string, string>();
            Dictionary<string, string> pairsDictReverse = new Dictionary<string, string>();
            Microsoft.Win32.OpenFileDialog FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title = "Open heavy chain sequence collection.";
            FD.Filter = "fasta files|*.fasta|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            PolynucleotideCollection<char> heavySequences = Reader.ReadFasta(FD.FileName, false);
            // The clones subfolder is created next to the heavy-chain file, and all output goes
            // there.
            outputPath = Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FD.FileName) + "\\clones").FullName;

            FD.Title = "Open kappa chain sequence collection.";
            FD.Filter = "fasta files|*.fasta|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            PolynucleotideCollection<char> lightSequences = Reader.ReadFasta(FD.FileName, false);
            // idDict records whether each light chain name came from the kappa or the lambda file;
            // a name that appears in both files throws on Add.
            Dictionary<string, string> idDict = new Dictionary<string, string>();
            foreach (Polynucleotide<char> sequence in lightSequences)
                idDict.Add(sequence.Name, "kappa");

            FD.Title = "Open lambda chain sequence collection.";
            FD.Filter = "fasta files|*.fasta|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            PolynucleotideCollection<char> lambdaSequences = Reader.ReadFasta(FD.FileName, false);
            foreach (Polynucleotide<char> sequence in lambdaSequences)
            {
                // Lambda sequences join the kappa collection, so lightSequences can be indexed by
                // any light chain name.
                lightSequences.AddMember(sequence);
                idDict.Add(sequence.Name, "lambda");
            }

            FD.Title = "Open heavy chain CloneAssignments file.";
            FD.Filter = "text files|*.txt|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            Table table = new Table(FD.FileName);
            Dictionary<string, List<string>> cloneAssignments = new Dictionary<string, List<string>>();
            // Row 0 is skipped as a header; column 1 holds the clone ID and column 0 the heavy
            // sequence name, e.g. a row "h7, 12" adds h7 to clone 12.
            for (int i = 1; i < table.NRows; i++)
            {
                if (!cloneAssignments.ContainsKey(table.Data[i, 1]))
                    cloneAssignments.Add(table.Data[i, 1], new List<string>());
                cloneAssignments[table.Data[i, 1]].Add(table.Data[i, 0]);
            }

            FD.Title = "Open pairs key. Press CANCEL if paired heavy and light chains share names.";
            FD.Filter = "text files|*.txt|all files|*.*";
            if (FD.ShowDialog().Value)
            {
                table = new Table(FD.FileName);
                // Every row of the pairs key is read, including row 0; column 0 is the heavy name
                // and column 1 the light name, and a repeated heavy name throws on Add.
                for (int i = 0; i < table.NRows; i++)
                {
                    pairsDict.Add(table.Data[i, 0], table.Data[i, 1]);
                }
                foreach (KeyValuePair<string, string> kvp in pairsDict)
                {
                    pairsDictReverse.Add(kvp.Value, kvp.Key);
                }
            }
            else
            {
                // Without a key, each heavy name is paired with itself, so light chains must carry
                // the same names as their heavy partners.
                foreach (Polynucleotide<char> sequence in heavySequences)
                {
                    pairsDict.Add(sequence.Name, sequence.Name);
                }
                foreach (KeyValuePair<string, string> kvp in pairsDict)
                {
                    pairsDictReverse.Add(kvp.Value, kvp.Key);
                }
            }
            PMFOnRearrangementParameters prior = new PMFOnRearrangementParameters();
            FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title = "Open PMF on Rearrangement Parameters file, or cancel to use uniform prior.";
            FD.Filter = "text files|*.txt|all files|*.*";
            if (FD.ShowDialog().Value)
                prior = PMFOnRearrangementParameters.Read(FD.FileName);
            else
                prior = GeneSegmentLibraryBuilder.ComputeUniformPrior(ParseController.GeneSegmentLibraries);

            ProcessingPacket PP = new ProcessingPacket();
            // The run information is read before the clones are processed.
            riGlobal = readRunInfo(); ;
            PP.CT=CloneType.SingleChain;

            foreach (KeyValuePair<string, List<string>> kvp in cloneAssignments)
            {
                // collect the light sequences 
                PolynucleotideCollection<char> kappaSeqs = new PolynucleotideCollection<char>();
                PolynucleotideCollection<char> lambdaSeqs = new PolynucleotideCollection<char>();

                // Heavy members with no entry in pairsDict contribute no light chain; a paired
                // light name missing from both light files makes the idDict lookup throw.
                foreach (string val in kvp.Value)
                {
                    if (pairsDict.ContainsKey(val))
                    {

                        if (idDict[pairsDict[val]] == "kappa")
                            kappaSeqs.AddMember(lightSequences[pairsDict[val]]);
                        else if (idDict[pairsDict[val]] == "lambda")
                            lambdaSeqs.AddMember(lightSequences[pairsDict[val]]);
                    }
                }
                // Identify clone members by clone analysis very naively: align and duptest.
                Dictionary<string, string[]> assigns = new Dictionary<string, string[]>();
               
                // Grouping needs at least two sequences, and they are aligned with Clustal Omega
                // first.
                if (kappaSeqs.Count > 1)
                {
                    try
                    {
                        kappaSeqs = ClustalWrapper.RunClustalOmega(kappaSeqs);
                    }
                    catch
                    {
                        textBox1.Text += "Clustal Omega failed on the kappa chains of clone " + kvp.Key + "; the clone is skipped.\n";
                        // The continue skips the rest of this clone, including its lambda chains
                        // and its lines in the output file.
                        continue;
                    }

                    // The chain type is set on the packet's run information before grouping the
                    // kappa set.
                    PP.RI.Chain=ChainType.Kappa;
                    List<string> kappaClones = GetClones(kappaSeqs, prior);
                    foreach (string elem in kappaClones)
                    {
                        string[] split = elem.Split('\t');
                        // GetClones returns lines "name\tgroup\tscore\n"; "seqA\t2\t-3.1\n" maps
                        // seqA to this clone with subgroup "K2".
                        assigns.Add(split[0], new string[] { kvp.Key, "K"+split[1] });
                    }
                }
                else if (kappaSeqs.Count > 0)
                {
                    // A clone with a single kappa chain gets subgroup K0 without alignment.
                    foreach (Polynucleotide<char> seq in kappaSeqs)
                        assigns.Add(seq.Name, new string[] { kvp.Key, "K0" });
                }
                // Lambda chains go through the same steps as kappa, with an "L" prefix on subgroup
                // names.
                if (lambdaSeqs.Count > 1)
                {
                    try
                    {
                        lambdaSeqs = ClustalWrapper.RunClustalOmega(lambdaSeqs);
                    }
                    catch
                    {
                        textBox1.Text += "Clustal Omega failed on the lambda chains of clone " + kvp.Key + "; the clone is skipped.\n";
                        continue;
                    }

                    PP.RI.Chain=ChainType.Lambda;
                    List<string> lambdaClones = GetClones(lambdaSeqs, prior);
                    foreach (string elem in lambdaClones)
                    {
                        string[] split = elem.Split('\t');
                        assigns.Add(split[0], new string[] { kvp.Key, "L"+split[1] });
                    }
                }
                else if (lambdaSeqs.Count > 0)
                {
                    foreach (Polynucleotide<char> seq in lambdaSeqs)
                        assigns.Add(seq.Name, new string[] { kvp.Key, "L0" });
                }
                // The file is opened in append mode for each clone, so results build up across
                // clones and across repeated runs.
                using (StreamWriter SW = File.AppendText(outputPath + "\\CompleteCloneAssignment.txt"))
                {
                    foreach (KeyValuePair<string, string[]> kvp2 in assigns)
                        SW.WriteLine(kvp2.Key + "\t" + kvp2.Value[0] + "\t" + kvp2.Value[1]);
                    SW.Flush();
                }
             }
        }
        /// <summary>
        /// The completion message is logged even when a file dialog was cancelled inside the
        /// search.
        /// </summary>
        private void seekClonotypeButton_Click(object sender, RoutedEventArgs e)
        {
            seekKinForWholeSet();
            textBox1.Text += "Seek kin complete.\n";
     
        }
        /// <summary>
        /// Compares every query clonotype with every target clonotype and writes each compatible
        /// pair whose Z score exceeds the threshold.
        /// </summary>
        private void seekKinForWholeSet()
        {
            string inFile = getArppSummaryFileName("Navigate to rearrangement summaries file for queries.");
            if (inFile == string.Empty)
                return;
            List<CloneSequenceInfo> clones = ClonotypeAssigner.ReadCloneSequenceInfo(inFile);
            string op = outputPath;

            string targetsFile = getArppSummaryFileName("Navigate to rearrangement summaries file for targets.");
            if (targetsFile == string.Empty)
                return;
            List<CloneSequenceInfo> targetClones = ClonotypeAssigner.ReadCloneSequenceInfo(targetsFile);
            // outputPath is restored to the value saved before the targets file was chosen, so
            // output is written there whatever happens while choosing the targets file.
            outputPath = op;

            Dictionary<string, double> kin = new Dictionary<string, double>();
            // Only pairs scoring above -6.0 are kept.
            double kinThreshold = -6.0;
            double score;

            foreach (CloneSequenceInfo clonotype in clones)
            {
                foreach (CloneSequenceInfo target in targetClones)
                {
                    // Z is computed only for pairs that Clonotype.AreCompatible accepts, and it is
                    // passed the sum of the two Mu values.
                    if (Clonotype.AreCompatible(clonotype, target))
                    {
                        score = Bayeserizer.Z(clonotype.CDR3.Seq, target.CDR3.Seq, clonotype.Mu + target.Mu);
                        if (score > kinThreshold)
                            kin.Add(clonotype.CDR3.Name + "\t" + target.CDR3.Name, score);
                    }
                }
            }
            // The output file is named after the targets file with "Kin.txt" appended, e.g.
            // targets "setB.txt" gives "setBKin.txt".
            string outFile = outputPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(targetsFile) + "Kin.txt";
            using (StreamWriter SW = File.CreateText(outFile))
            {
                foreach (KeyValuePair<string, double> kvp in kin)
                    SW.WriteLine(kvp.Key + "\t" + kvp.Value);
            }
            textBox1.Text += "Finished processing " + outputPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(inFile) + " and " + System.IO.Path.GetFileNameWithoutExtension(targetsFile) + "\n";
            return;

        }

        /// <summary>
        /// Scores every clonotype in a summaries file against a single signature entered in
        /// CloneSigDialog, keeping those above -3.0; it returns null if either the file or the
        /// signature is not supplied.
        /// </summary>
        private Dictionary<string, double> seekKin()
        {
            string inFile = getArppSummaryFileName("Open TEXT file with rearrangement summaries.");
            if (inFile == string.Empty)
                return null;
            outputPath = Directory.GetParent(inFile).ToString();
            List<CloneSequenceInfo> clones = ClonotypeAssigner.ReadCloneSequenceInfo(inFile);
            CloneSigDialog CSD = new CloneSigDialog();
            CSD.ShowDialog();
            // An empty V gene from the dialog is treated as no signature.
            if (CSD.CloneSeqInfo.VGene == "")
                return null;
            Dictionary<string, double> kin = new Dictionary<string, double>();
            double kinThreshold = -3.0;
            double score;
            foreach (CloneSequenceInfo clonotype in clones)
            {
                if (Clonotype.AreCompatible(CSD.CloneSeqInfo, clonotype))
                {
                    score = Bayeserizer.Z(clonotype.CDR3.Seq, CSD.CloneSeqInfo.CDR3.Seq, CSD.CloneSeqInfo.Mu + clonotype.Mu);
                    if (score > kinThreshold)
                        kin.Add(clonotype.CDR3.Name, score);
                }
            }
            return kin;
        }

        /// <summary>
        /// Keeps only the part of each V and J gene name before the first '*', so "IGHV1-2*02"
        /// becomes "IGHV1-2".
        /// </summary>
        private void cleanGeneNames(CloneManager clonMan)
        {
            foreach (Clonotype clonotype in clonMan.clonotypes.Values)
            {
                clonotype.VGene = clonotype.VGene.Split('*')[0];
                clonotype.JGene = clonotype.JGene.Split('*')[0];
            }
        }
        /// <summary>
        /// Loads a clonotype file into the shared manager cm, which retrieveCloneMembers reads
        /// from.
        /// </summary>
        private void openClonotypesButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title="Open clonotype file.";
            FD.Filter = "Text files|*.txt|all files|*.*";
             if (!FD.ShowDialog().Value)
                return;
             string inFile = FD.FileName;
             // Each load replaces any previously loaded manager.
             cm = new CloneManager(1);
             cm.ReadClonotypeFile(inFile);
            cleanGeneNames(cm);
            textBox1.Text += "Ready to seek clones.\n";
}

        /// <summary>
        /// Reads two clonotype files into a CloneMatcher and writes each match as key, integer and
        /// real value to CloneMatches.txt in the folder of the first file.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title = "Open the smaller of the two clonotype files.";
            FD.Filter = "Text files|*.txt|comma-separated value files|*.csv|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            string[] inFile = new string [2];
            inFile[0] = FD.FileName;
            string outDir = Directory.GetParent(inFile[0]).ToString();

            FD = new Microsoft.Win32.OpenFileDialog();
            FD.Title = "Open the larger of the two clonotype files.";
            FD.Filter = "Text files|*.txt|comma-separated value files|*.csv|all files|*.*";
            if (!FD.ShowDialog().Value)
                return;
            inFile[1] = FD.FileName;
            CloneMatcher clonMatcher = new CloneMatcher();
            // The smaller file is read with index 1 and the larger with index 2, matching the
            // order of the dialog prompts.
            clonMatcher.ReadClonotypeFile(inFile[0],1);
            clonMatcher.ReadClonotypeFile(inFile[1],2);
            Dictionary<int, IntDoublePair> matches=clonMatcher.SeekMatches();
            using (StreamWriter SW = File.CreateText(outDir+"\\CloneMatches.txt"))
            {
                foreach (KeyValuePair<int, IntDoublePair> kvp in matches)
                {
                    SW.WriteLine(kvp.Key + "\t" + kvp.Value.Integer + "\t" + kvp.Value.Real);
                }
            }
            textBox1.Text += "Done.\n";
         
        }
        /// <summary>
        /// Collects the sequences of the members of one clone from cm; cm must have been loaded,
        /// and the clone ID must be present in its membership.
        /// </summary>
        private PolynucleotideCollection<char> retrieveCloneMembers(int cloneID)
        {
            PolynucleotideCollection<char> clones = new PolynucleotideCollection<char>();
            foreach (string member in cm.membership[cloneID])
            {
                clones.AddMember(cm.polynucleotides[member]);
            }
            return clones;
        }
       
        /// <summary>
        /// Reads the input sequences for inference, one alignment for a single chain or two aligned
        /// collections for both chains, and returns them in a packet with the run information; any
        /// cancelled dialog or failed check returns null.
        /// </summary>
        ProcessingPacket readFilesForProcessing()
        {
            riGlobal = readRunInfo();
            
            Dictionary<string, string> pairsDict = new Dictionary<string, string>();
            
            // First, determine whether one chain or both chains are analyzed.
            ARPPLib.CloneType cloneType=new ARPPLib.CloneType();
            // The casts of IsChecked assume the radio buttons never report null.
            if ((bool) singleChainRadioButton.IsChecked)
                cloneType = CloneType.SingleChain;
            else
                if ((bool)bothChainsRadioButton.IsChecked)
                    cloneType = CloneType.BothChains;

            Microsoft.Win32.OpenFileDialog FD = new Microsoft.Win32.OpenFileDialog();
            PolynucleotideCollection<char> query=null;
            PolynucleotideCollection<char> heavyCol = null, lightChainCollection = null;
            if (cloneType == CloneType.SingleChain)
            {
                FD.Title = "Open fasta file containing sequence alignment.";
                FD.Filter = "FASTA files|*.fasta; *.fas | All files | *.*";
                if (!FD.ShowDialog().Value)
                    return null;
                query = Reader.ReadFasta(FD.FileName, false);
                MakeSafeForNodeName(query);
                outputPath = Directory.GetParent(FD.FileName).FullName;
            }
            else if (cloneType == CloneType.BothChains)
            {
                FD.Title = "Open fasta file containing HEAVY CHAIN sequence alignment.";
                FD.Filter = "FASTA files|*.fasta; *.fas | All files | *.*";
                if (!FD.ShowDialog().Value)
                    return null;
                heavyCol = Reader.ReadFasta(FD.FileName, false);
                MakeSafeForNodeName(heavyCol);
                outputPath = Directory.GetParent(FD.FileName).FullName;

                FD.Title = "Open fasta file containing LIGHT CHAIN sequence alignment.";
                FD.Filter = "FASTA files|*.fasta; *.fas | All files | *.*";
                if (!FD.ShowDialog().Value)
                    return null;
                lightChainCollection = Reader.ReadFasta(FD.FileName, false);
                MakeSafeForNodeName(lightChainCollection);

                // Both chains must have equal counts, and a single pair is rejected in favour of
                // single-chain inference.
                if (heavyCol.Count != lightChainCollection.Count)
                {
                    textBox1.Text += "There must be the same number of sequences in the heavychain and lightchain collections.";
                    return null;
                }
                if (heavyCol.Count == 1)
                {
                    textBox1.Text += "Use single chain inference when there is only one sequence in each file.";
                    return null;
                }
                // If every heavy name is also a light name, the chains are paired by name and no
                // pairing file is asked for.
                bool AllInLight = true;
                foreach (Polynucleotide<char> member in heavyCol)
                {
                    if (!lightChainCollection.Contains(member.Name))
                        { AllInLight = false; break; }
                }
                if (!AllInLight)
                {
                    FD.Title = "Open file containing heavy-chain/light-chain pairing information.";
                    FD.Filter = "text files|*.txt| All files | *.*";
                    if (!FD.ShowDialog().Value)
                        return null;

                    Table pTable = new Table(FD.FileName);
                    if (pTable.NColumns < 2)
                    {
                        textBox1.Text += "The pairing file has fewer than two columns.";
                        return null;
                    }
                    for (int i = 0; i < pTable.NRows; i++)
                    {
                        // Column 1 of the pairing file is the light name and column 0 the heavy
                        // name, so the map goes from light to heavy.
                        pairsDict.Add(pTable.Data[i, 1], pTable.Data[i, 0]);
                    }
                    lightChainCollection.GetNames();
                    Dictionary<string, string> nameToKey = new Dictionary<string, string>();
                    foreach (Polynucleotide<char> elem in lightChainCollection)
                        nameToKey.Add(elem.Name, pairsDict[elem.Name]);
                    // Light chains are renamed to their heavy partners' names, so paired sequences
                    // share names afterwards.
                    lightChainCollection.Rename(nameToKey);

                }
            }
            // The dialog object is reused, so outPath follows the last file chosen: the alignment,
            // the light chain file or the pairing file.
            outPath = Directory.GetParent(FD.FileName);
            ProcessingPacket result = new ProcessingPacket(){ RI=riGlobal, CT=cloneType, Query=query,HeavyChains=heavyCol,LightChains=lightChainCollection };
            return result;

        }
        /// <summary>
        /// Groups sequences greedily in input order: each sequence joins the existing group with
        /// the best score, or starts a new group, so a different order can give different groups.
        /// </summary>
        private List<string> GetClones(PolynucleotideCollection<char> pCol, PMFOnRearrangementParameters prior)
        {
            List<PolynucleotideCollection<char>> clanList = new List<PolynucleotideCollection<char>>();
            ScoreKeeper<PolynucleotideCollection<char>> S = new ScoreKeeper<PolynucleotideCollection<char>>();
            PolynucleotideCollection<char> tempPolynucleotideCollection = new PolynucleotideCollection<char>();
            double maximumLike = 0;
            List<string> updatedFile = new List<string>();
            int globalCount = 0;
            int localCount = 0;
            foreach (Polynucleotide<char> pol in pCol)
            {
                tempPolynucleotideCollection = new PolynucleotideCollection<char>();
                tempPolynucleotideCollection.AddMember(pol);
                S = new ScoreKeeper<PolynucleotideCollection<char>>();
                foreach (PolynucleotideCollection<char> formerClan in clanList)
                {
                    // The score is the negated deltaMDL of adding this one sequence to the group,
                    // and higher is better.
                    double testStat = -deltaMDL(formerClan, tempPolynucleotideCollection, prior);
                    S.Add(formerClan, testStat);
                }
                string fileUpdate = string.Empty;

                // A sequence joins a group only when the best score is above zero; e.g. scores 2.5
                // and -1 for groups "0" and "1" put it in group "0", written with -2.5.
                if (S.Count > 0 && S.TopScore > maximumLike)
                {
                    S.TopItem.AddMember(pol);
                    fileUpdate += pol.Name + "\t" + S.TopItem.Name + "\t" + (-S.TopScore) + "\n";
                }
                else
                {
                    PolynucleotideCollection<char> tmpPolCol = new PolynucleotideCollection<char>();
                    tmpPolCol.AddMember(pol);
                    // New groups are named 0, 1, 2 in the order they are created.
                    tmpPolCol.Name = (localCount++).ToString();
                    clanList.Add(tmpPolCol);
                    // The first sequence has no group to compare with, so it is marked
                    // FirstSequence; later founders record their best (negated) score in braces.
                    if (clanList.Count == 1)
                        fileUpdate += pol.Name + "\t" + tmpPolCol.Name + "\tFirstSequence\n";
                    else
                        fileUpdate += pol.Name + "\t" + tmpPolCol.Name + "\t{" + (-S.TopScore) + "}\n";
                }
                // Each returned line has the form "name\tgroup\tvalue\n", which
                // AssignPairsToClones splits on tabs.
                updatedFile.Add(fileUpdate);
                globalCount++;
            }
            return updatedFile;
        }

   }
}
