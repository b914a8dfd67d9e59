/*
 * Records one run's settings and counts, and renders them as one tab-separated row under Header.
 */
using System;
using System.Linq;
using MMLib3;

namespace ARPPLib
{
    // This struct only exists to write results of each run for book-keeping purposes
    public struct RunInfo
    {
        public string FileName;
        public int NSequences;
        public Species Species;
        public ChainType Chain;
        public GapProbabilities GapProbabilities;
        public double ProbMutation;
        public double ExcThreshold;
        public int NThreads;
        public string Version;
        public string ID;
        public TimeSpan ElapsedTime;
        public Boolean FlattenedLibraries;
        public Boolean SeekDDFusions;

        /// <summary>
        /// The column order here must match the Append order in ToString; NThreads, ElapsedTime,
        /// FlattenedLibraries and SeekDDFusions have no column.
        /// </summary>
        public static string Header = "identifier\tFilename\tSourceSpecies\tChainType\t#Sequences\tProbMutation\t"
            + "ProbOpenInsertion\tProbContInsertion\tProbOpenDeletion\tProbContDeletion\tExcThreshold\tVersion\r\n";

        /// <summary>
        /// Numbers and enums are formatted with their default string conversion, so the decimal
        /// separators in the probability columns follow the current culture.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(ID);
            sb.Append("\t" + FileName);
            sb.Append("\t" + Species);
            sb.Append("\t" + Chain);
            sb.Append("\t" + NSequences);
            sb.Append("\t" + ProbMutation);
            // The four gap probabilities fill the columns from ProbOpenInsertion to
            // ProbContDeletion in this order.
            sb.Append("\t" + GapProbabilities.OpenInsertionProbability);
            sb.Append("\t" + GapProbabilities.ContinueInsertionProbability);
            sb.Append("\t" + GapProbabilities.OpenDeletionProbability);
            sb.Append("\t" + GapProbabilities.ContinueDeletionProbability);
            sb.Append("\t" + ExcThreshold);
            sb.Append("\t" + Version);
            // AppendLine uses the environment's newline, which may differ from the \r\n that ends
            // Header.
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
