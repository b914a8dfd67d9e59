using MMLib3;
using System;
using System.Collections.Generic;
using TBKMath;
using System.Linq;
using System.Text;
using System.IO;

namespace ARPPLib
{
    /// <summary>
    /// A data structure to represent ARPP output
    /// </summary>
    public class ARPPSummary
    {
        /// <summary>
        /// Name of the query sequence
        /// </summary>
        public string QueryName;
        /// <summary>
        /// Chain used for this analysis (heavy or light)
        /// </summary>
        public ChainType Chain;
        /// <summary>
        /// The rearrangement parameters (gene segments and indel lengths) with highest likelihood
        /// (or whatever other criterion used to rank rearrangements)
        /// </summary>
        public RearrangementParameters RearrangPars;
        /// <summary>
        /// A fasta-formatted multiple alignment corresponding the highest ranking rearrangement
        /// </summary>
        public string AlignmentFasta;
        /// <summary>
        /// The posterior probabilities for V gene segment alleles, genes and families
        /// </summary>
        public double[] VProbs;
        public double[] DProbs;
        public double[] JProbs;

        /// <summary>
        /// The posterior probabilities for all of the germline gene segment alleles considered in
        /// the analysis
        /// </summary>
        public ParsedARMarginals GeneSegmentMarginals;
        public string CDR3;
        public string AAatCys1;
        public string AAatCys2;
        public string AAatTrp;
        public MutationList Mutations;
        public double IntegratedLikelihood;


        /// <summary>
        /// Builds the summary for a query whose factors hold byte-encoded nucleotides. Every early
        /// return hands back a partly filled summary rather than null, so callers and ToString must
        /// cope with unset fields.
        /// </summary>
        public static ARPPSummary GetSummary(ParsedARFactors<byte, byte> parf, 
            double threshold, bool verbose = false)
        {
            ARPPSummary result = new ARPPSummary();
            
            // The following are valid answers: no V genes found, VJscores, but no D genes found,
            // VDJScores
            // These are invalid: VDscores, no D or J genes
            if (parf.VScores.Count == 0)
            {
                // With no V hits nothing is known, and RearrangPars stays null; ToString then
                // writes the query name followed only by empty columns.
                return result;
            }
            if (parf.JScores.Count == 0)
            {
                // With V hits but no J, only the best V name is kept. VProbs stays null, which
                // ToString uses to write a row with just the query name and V gene.
                result.RearrangPars = new RearrangementParameters();
                result.RearrangPars.VGeneSegmentName = parf.VScores[0].Item.GermlineGene.Pn.Name;
                return result;
            }
            Recombinator<byte, byte> r = new Recombinator<byte, byte>(threshold);
            // Catch exception in case there is no CDR3
            try
            {
                // Converter.ToChars may throw when the parse found no CDR3. The placeholder text
                // keeps the column filled so the row stays readable.
                result.CDR3 = new string(Converter.ToChars(parf.CDR3));
            }
            catch (Exception)
            {
                result.CDR3 = "No CDR3";
            }
            // QueryName is set only after the V and J checks, so rows from the two earlier returns
            // carry no query name.
            result.QueryName = parf.VScores.TopItem.Query.Name;
            // The likelihoods must be computed before LogLikelihoods is read; the keeper is empty
            // until then.
            r.ComputeLogLikelihood(parf, NucleotideEncoding<byte>.LogPi);

            ScoreKeeper<RearrangementParameters> logLikelihoods = r.LogLikelihoods;
            if (logLikelihoods.Count == 0)
            {
                return result;
            }

            // TopItem and TopScore are still log values here. IntegratedLikelihood therefore
            // stores the top log-likelihood, taken before the later normalisation changes the
            // scores.
            result.RearrangPars = logLikelihoods.TopItem;
            result.IntegratedLikelihood = logLikelihoods.TopScore;
            RearrangementMap<byte, byte> rm = new RearrangementMap<byte, byte>();
            // Only the first V hit whose germline name matches the winning rearrangement is
            // mapped. If no hit matches, VPair stays unset.
            for(int i = 0; i<parf.VScores.Count; i++)
            {
                if(parf.VScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.VGeneSegmentName)
                {
                    rm.VPair = parf.VScores[i].Item.PolynucleotidePair;
                    break;
                }
            }
            // D and J scores are checked for null because a VJ-only rearrangement may arrive
            // without a D list. Any pair left unset is handled by ToFasta and DetermineFunction.
            if (parf.DScores != null)
            {
                for (int i = 0; i < parf.DScores.Count; i++)
                {
                    if (parf.DScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.DGeneSegmentName)
                    {
                        rm.DPair = parf.DScores[i].Item.PolynucleotidePair;
                        break;
                    }
                }
            }
            if (parf.JScores != null)
            {
                for (int i = 0; i < parf.JScores.Count; i++)
                {
                    if (parf.JScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.JGeneSegmentName)
                    {
                        rm.JPair = parf.JScores[i].Item.PolynucleotidePair;
                        break;
                    }
                }
            }
            result.AlignmentFasta = ARPPUtilities.ToFasta(rm);

            // This fills the amino-acid and function fields of result from the mapped pairs, so it
            // needs rm to be complete first.
            ARPPUtilities.DetermineFunction(rm,result);

            // Marginals are computed from probabilities, so this normalisation must come after
            // TopScore has been read above. After it, the scores in logLikelihoods are no longer
            // logs.
            logLikelihoods.ExponentiateAndNormalize();
            result.GeneSegmentMarginals = ARPPUtilities.ComputeMarginals(logLikelihoods);
            Dictionary<SegmentType, double[]> dict = ARPPUtilities.SummarizeMarginals(result.GeneSegmentMarginals);
            // SummarizeMarginals is expected to return arrays for all three segment types. D is
            // read even for VJ rearrangements, so a missing key would throw here.
            result.VProbs = dict[SegmentType.V];
            result.JProbs = dict[SegmentType.J];
            result.DProbs = dict[SegmentType.D];


            // This counts the alignment positions after the codon that starts at Cys2Start in the top V
            // pair. For example, an index of length 300 with Cys2Start at 280 gives 300 - 283 = 17. When
            // there is no Cys2Start feature, or the codon runs past the end, it stays 0.
            int lastvpos = 0;
            if (parf.VScores.TopItem.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start) &&
                parf.VScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 3 <
                parf.VScores.TopItem.PolynucleotidePair.Index.Length)
            {
                lastvpos = parf.VScores.TopItem.PolynucleotidePair.Index.Length -
                    (parf.VScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 3);
            }
            // Mutations are taken from the top-scoring V pair, not from the V gene chosen in
            // RearrangPars, so the two can differ.
            result.Mutations = MutationFinder.GetMutations(parf.VScores.TopItem.PolynucleotidePair, 0, 0, lastvpos);

            if (verbose)
            {
                // Verbose mode writes to a fixed file name in the working directory and overwrites
                // it on each call.
                using (StreamWriter sw = File.CreateText("likelihood.txt"))
                {
                    sw.Write(r.WriteLogLikelihoods());
                }
            }
            return result;
        }






        /// <summary>
        /// Summarizes the highest ranking rearrangement of a query whose factors hold
        /// nucleotide distributions.
        /// </summary>
        /// <param name="parf"></param>
        /// <param name="threshold"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public static ARPPSummary GetSummary(ParsedARFactors<double[], byte> parf,
            double threshold, bool verbose = false)
        {
            // This overload handles queries held as per-position nucleotide distributions
            // (double[]). It returns early when either V or J hits are missing, so it never
            // produces a V-only row.
            ARPPSummary result = new ARPPSummary();

            // The following are valid answers: no V genes found, VJscores, but no D genes found,
            // VDJScores
            // These are invalid: VDscores, no D or J genes
            if (parf.VScores.Count == 0 || parf.JScores.Count == 0)
            {
                return result;
            }
            
            Recombinator<double[], byte> r = new Recombinator<double[], byte>(threshold);
            // Catch exception in case there is no CDR3
            try
            {
                result.CDR3 = new string(Converter.ToChars(parf.CDR3));
            }
            catch (Exception)
            {
                result.CDR3 = "No CDR3";
            }
            result.QueryName = parf.VScores.TopItem.Query.Name;

            r.ComputeLogLikelihood(parf, NucleotideEncoding<byte>.LogPi);

            ScoreKeeper<RearrangementParameters> logLikelihoods = r.LogLikelihoods;
            if (logLikelihoods.Count == 0)
            {
                return result;
            }

            // IntegratedLikelihood and the amino-acid fields are not filled by this overload, so
            // they stay at their defaults.
            result.RearrangPars = logLikelihoods.TopItem;
            RearrangementMap<double[], byte> rm = new RearrangementMap<double[], byte>();
            for (int i = 0; i < parf.VScores.Count; i++)
            {
                if (parf.VScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.VGeneSegmentName)
                {
                    rm.VPair = parf.VScores[i].Item.PolynucleotidePair;
                    break;
                }
            }
            if (parf.DScores != null)
            {
                for (int i = 0; i < parf.DScores.Count; i++)
                {
                    if (parf.DScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.DGeneSegmentName)
                    {
                        rm.DPair = parf.DScores[i].Item.PolynucleotidePair;
                        break;
                    }
                }
            }
            if (parf.JScores != null)
            {
                for (int i = 0; i < parf.JScores.Count; i++)
                {
                    if (parf.JScores[i].Item.GermlineGene.Pn.Name == result.RearrangPars.JGeneSegmentName)
                    {
                        rm.JPair = parf.JScores[i].Item.PolynucleotidePair;
                        break;
                    }
                }
            }
            result.AlignmentFasta = ARPPUtilities.ToFasta(rm);

            // The scores are normalised only after TopItem has been taken, since the ranking would
            // change if this ran first.
            logLikelihoods.ExponentiateAndNormalize();
            result.GeneSegmentMarginals = ARPPUtilities.ComputeMarginals(logLikelihoods);
            Dictionary<SegmentType, double[]> dict = 
                ARPPUtilities.SummarizeMarginals(result.GeneSegmentMarginals);
            result.VProbs = dict[SegmentType.V];
            result.JProbs = dict[SegmentType.J];
            result.DProbs = dict[SegmentType.D];

            int lastvpos = 0;
            if (parf.VScores.TopItem.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start) &&
                parf.VScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 3 <
                parf.VScores.TopItem.PolynucleotidePair.Index.Length)
            {
                lastvpos = parf.VScores.TopItem.PolynucleotidePair.Index.Length;
                int vALDEnds = parf.VScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start]; 
                lastvpos -= vALDEnds + 3;
            }
            // As in the byte overload; the query's distributions are taken as their byte codes.
            PolynucleotidePair<double[], byte> vPair = parf.VScores.TopItem.PolynucleotidePair;
            result.Mutations = MutationFinder.GetMutations(new PolynucleotidePair<byte, byte>(
                Converter.ToPolynucleotideByte(vPair.PolyNuc0), vPair.PolyNuc1) { Index = vPair.Index }, 0, 0, lastvpos);
            
            if (verbose)
            {
                using (StreamWriter sw = File.CreateText("likelihood.txt"))
                {
                    sw.Write(r.WriteLogLikelihoods());
                }
            }
            return result;
        }

        /// <summary>
        /// Header for tab-delimited output file
        /// </summary>
        /// <returns></returns>
        public static string SummaryHeader()
        {
            // The column order here must match ToString and the column indices used by
            // ARPPSummaryCollection.Read. J has only two probability columns, allele and gene,
            // while V and D have three. That gives 30 columns in all.
            string header =
            "READID\t"
            +"VGene\t"
            +"ProbAllele\t"
            +"ProbGene\t"
            +"ProbFam\t"
            +"DGene\t"
            +"ProbAllele\t"
            +"ProbGene\t"
            +"ProbFam\t"
            +"JGene\t"
            +"ProbAllele\t"
            +"ProbGene\t"
            + "RV\t"
            +"RD1\t"
            +"RD2\t"
            +"RJ\t"
            +"CDR3\t"
            +"CDR3Length\t"
            +"CDR3ReadFrame\t"
            +"nVDNs\t"
            +"nDJNs\t"
            +"AA@Cys1\t"
            +"AA@Cys2\t"
            +"AA@JInvRes\t"
            +"#VHBases\t" 
            +"#VHSubstitutions\t"
            +"#VHInsertions\t"
            +"#VHDeletions\t" 
            +"MuFreq\t"
            +"MDL";
            return header;
        }

        /// <summary>
        /// Converts an ARPPSummary to a tab-delimited, single-line string
        /// </summary>
        /// <param name="summary"></param>
        /// <returns></returns>
        public static string ToString(ARPPSummary summary)
        {
            if (summary == null)
            {
                return "null";
            }
            // Rows for queries with no usable result still emit 29 tabs after the query name, so
            // every line has as many columns as the header.
            if (summary.RearrangPars == null || summary.RearrangPars.VGeneSegmentName == "")
            {
                return summary.QueryName + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" +
                "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" +
                "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" +
                "\t" +
                "\t" + "\t" + "\t";
            }
            if (summary.VProbs == null)
            {
                // This is the V-only case: the query name and V gene are followed by 28 more tabs,
                // again giving 30 columns.
                return summary.QueryName + "\t" + summary.RearrangPars.VGeneSegmentName + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" 
                    + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t" 
                    +"\t"+"\t"+"\t"+ "\t" + "\t" + "\t" + "\t" + "\t" + "\t" + "\t"  + "\t"
                    + "\t" + "\t"+"\t";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(summary.QueryName);
            sb.Append("\t" + summary.RearrangPars.VGeneSegmentName);
            // The number of probability columns written comes from the array lengths. V and D must
            // have three entries and J two, or the columns drift out of line with the header.
            foreach (double dProb in summary.VProbs)
            {
                sb.Append("\t" + dProb);
            }
            sb.Append("\t" + summary.RearrangPars.DGeneSegmentName);
            foreach (double dProb in summary.DProbs)
            {
                sb.Append("\t" + dProb);
            }
            sb.Append("\t" + summary.RearrangPars.JGeneSegmentName);
            foreach (double dProb in summary.JProbs)
            {
                sb.Append("\t" + dProb);
            }
            sb.Append("\t" + summary.RearrangPars.RV + "\t" + summary.RearrangPars.RD1 + "\t" +
                summary.RearrangPars.RD2 + "\t" + summary.RearrangPars.RJ);
            sb.Append("\t" + (summary.CDR3.Length > 0 ? summary.CDR3 : "No CDR3"));
            sb.Append("\t" + summary.CDR3.Length);
            // CDR3 length modulo 3 is the reading frame; for example a 45-nucleotide CDR3 gives 0
            // and a 46-nucleotide one gives 1.
            sb.Append("\t" + summary.CDR3.Length%3);
            sb.Append("\t" + summary.RearrangPars.nVDN);
            sb.Append("\t" + summary.RearrangPars.nDJN);
            sb.Append("\t" + summary.AAatCys1);
            sb.Append("\t" + summary.AAatCys2);
            sb.Append("\t" + summary.AAatTrp);
            sb.Append("\t" + summary.Mutations.TotalBases);
            sb.Append("\t" + summary.Mutations.TotalSubstitutions);

            sb.Append("\t"  + summary.Mutations.NucleotidesInserted);
            sb.Append("\t" + summary.Mutations.NucleotidesDeleted);
            // Both values are cast to double, so a TotalBases of 0 gives NaN or infinity instead
            // of throwing.
            sb.Append("\t" + (double)summary.Mutations.TotalSubstitutions / (double)summary.Mutations.TotalBases);
            sb.Append("\t" + summary.IntegratedLikelihood);
            return sb.ToString();
        }

        public override string ToString()
        {
            return ARPPSummary.ToString(this);
        }
    }

    /// <summary>
    /// A collection of ARPP summaries
    /// </summary>
    public class ARPPSummaryCollection
    {
        /// <summary>
        /// Holds the summaries in insertion order; the indexer exposes them by position.
        /// </summary>
        List<ARPPSummary> members;
        /// <summary>
        /// Initializes a new instance of this class
        /// </summary>
        public ARPPSummaryCollection()
        {
            members = new List<ARPPSummary>();
        }

        public ARPPSummaryCollection(List<ARPPSummary> arppsummaries)
        {
            // The given list is used directly, not copied, so later changes to it show up in this
            // collection.
            members = arppsummaries;
        }

        public ARPPSummary this[int i]
        {
            get { return members[i]; }
        }

        public void Add(ARPPSummary arppSummary)
        {
            members.Add(arppSummary);
        }

        public int Count
        {
            get { return members.Count; }
        }

        /// <summary>
        /// Convert collection of summaries to big string
        /// </summary>
        /// <param name="asc"></param>
        public static string ToString(ARPPSummaryCollection asc)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < asc.Count; i++)
            {
                sb.AppendLine(asc[i].ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Read in ARPPSummaryCollectionFile
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static ARPPSummaryCollection Read(string filename)
        {
            // Reads a table written with SummaryHeader and one ToString row per query.
            Table t = new Table(filename);
            ARPPSummaryCollection sc = new ARPPSummaryCollection();
            // First line is the header
            for (int i = 1; i < t.NRows; i++)
            {
                // Each row becomes a summary whose fields are filled back from the table columns.
                ARPPSummary sm = new ARPPSummary();
                sm.QueryName = t.Data[i, 0];
                RearrangementParameters rd = new RearrangementParameters();
                rd.VGeneSegmentName = t.Data[i, 1];
                sm.VProbs = new double[3];
                // TryParse leaves 0 in any cell that is empty or unparsable. Empty rows therefore
                // come back with zero probabilities and counts instead of failing.
                double.TryParse(t.Data[i, 2], out sm.VProbs[0]);
                double.TryParse(t.Data[i, 3], out sm.VProbs[1]);
                double.TryParse(t.Data[i, 4], out sm.VProbs[2]);
                rd.DGeneSegmentName = t.Data[i, 5];
                sm.DProbs = new double[3];
                double.TryParse(t.Data[i, 6], out sm.DProbs[0]);
                double.TryParse(t.Data[i, 7], out sm.DProbs[1]);
                double.TryParse(t.Data[i, 8], out sm.DProbs[2]);
                rd.JGeneSegmentName = t.Data[i, 9];
                sm.JProbs = new double[2];
                double.TryParse(t.Data[i, 10], out sm.JProbs[0]);
                double.TryParse(t.Data[i, 11], out sm.JProbs[1]);
                int.TryParse(t.Data[i, 12], out rd.RV);
                int.TryParse(t.Data[i, 13], out rd.RD1);
                int.TryParse(t.Data[i, 14], out rd.RD2);
                int.TryParse(t.Data[i, 15], out rd.RJ);
                // Columns 17 and 18 (CDR3 length and reading frame) are skipped because they can
                // be worked out from CDR3. MuFreq and MDL (28 and 29) are not read, so
                // IntegratedLikelihood stays 0.
                sm.CDR3 = t.Data[i, 16];
                int.TryParse(t.Data[i, 19], out rd.nVDN);
                int.TryParse(t.Data[i, 20], out rd.nDJN);
                sm.AAatCys1 = t.Data[i, 21];
                sm.AAatCys2 = t.Data[i, 22];
                sm.AAatTrp = t.Data[i, 23];
                sm.Mutations = new MutationList();
                int.TryParse(t.Data[i, 24], out sm.Mutations.TotalBases);
                int.TryParse(t.Data[i, 25], out sm.Mutations.TotalSubstitutions);
                int.TryParse(t.Data[i, 26], out sm.Mutations.NucleotidesInserted);
                int.TryParse(t.Data[i, 27], out sm.Mutations.NucleotidesDeleted);
                sm.RearrangPars = rd;
                sc.Add(sm);
            }
            return sc;
        }
    }

    /// <summary>
    /// A pair of polynucleotides with a correspondence between genes on the query polynucleotide
    /// and the germline reference polynucleotides, satisfying the following properties:
    /// 1. The second polynucleotide in the pair is the gene segment
    /// 2. The correspondence pairs query genes and reference genes of the same gene type.
    /// </summary>
    /// <typeparam name="T">Encoding of the query polynucleotide</typeparam>
    /// <typeparam name="U">Encoding of the reference polynucleotide</typeparam>
    public class QueryGermlineGenePair<T, U>
    {
        /// <summary>
        /// This must always hold the same polynucleotide as PolynucleotidePair.PolyNuc1. The setter
        /// and the checked constructor keep the two in step.
        /// </summary>
        private GeneSegment<U> germlineGene;

        /// <summary>
        /// Pairs a query polynucleotide with a germline polynucleotide and a correspondence
        /// between positions in the sequence with biological relevance for both
        /// </summary>
        public PolynucleotidePair<T, U> PolynucleotidePair { get; set; }

        public GeneSegment<U> GermlineGene 
        { 
            get { return germlineGene; }
            set
            {
                germlineGene = value;
                // Replacing the gene also replaces the second polynucleotide in the pair, so the
                // stored pair and the gene stay consistent.
                PolynucleotidePair.PolyNuc1 = germlineGene.Pn;
            }
        }
        public Polynucleotide<T> Query
        {
            get { return PolynucleotidePair.PolyNuc0; }
            set { PolynucleotidePair.PolyNuc0 = value; }
        }

        public QueryGermlineGenePair(Polynucleotide<T> query, GeneSegment<U> germlineGene)
        {
            this.germlineGene = germlineGene;
            PolynucleotidePair = new PolynucleotidePair<T, U>(query, germlineGene.Pn);
        }

        public QueryGermlineGenePair(PolynucleotidePair<T, U> pair, GeneSegment<U> germlineGene)
        {
            // The check compares references, so an equal but separate polynucleotide is rejected.
            if (pair.PolyNuc1 != germlineGene.Pn)
            {
                throw new ArgumentException("The second polynucleotide in the pair must be " +
                    "identical to the polynucleotide in the germlineGene");
            }
            this.germlineGene = germlineGene;
            PolynucleotidePair = pair;
    
        }

        /// <summary>
        /// Move features from germline coordinates to query pair coordinates.
        /// </summary>
        /// <param name="pair">A GappedAlignment of a query with a germline gene</param>
        /// <param name="gs">The germline gene</param>
        public static void TransferFeatures(PolynucleotidePair<T, U> pair, GeneSegment<U> gs)
        {
            // Without germline features the pair's Features dictionary is left untouched, not
            // cleared.
            if (gs.Features == null || gs.Features.Count == 0) { return; }

            // Each feature maps to the alignment column whose germline index equals the feature's
            // germline position. Negative germline indices never match.
            pair.Features = new Dictionary<GeneFeatures, int>();
            for (int i = 0; i < pair.Index.GetLength(0); i++)
            {
                if (gs.Features.ContainsValue(pair.Index[i][1]))
                {
                    foreach (KeyValuePair<GeneFeatures, int> kvp in gs.Features)
                    {
                        if (pair.Index[i][1] >= 0 && kvp.Value == pair.Index[i][1])
                        {
                            // Add throws if two columns carry the same germline position for one
                            // feature.
                            pair.Features.Add(kvp.Key, i);
                        }
                    }
                }
            }

            // If the segment's Last base falls outside the aligned region, it is extrapolated past
            // the last column using the offset between germline and alignment, so it may exceed the
            // index length. For example, an index of length 300 whose last germline position is
            // 290, with Last at 295, gives 295 + 299 - 290 = 304.
            if (gs.Features.ContainsKey(GeneFeatures.Last) && 
                !pair.Features.ContainsKey(GeneFeatures.Last))
                {
                pair.Features.Add(GeneFeatures.Last, gs.Features[GeneFeatures.Last] + 
                    pair.Index.Length - 1 - pair.Index[pair.Index.Length - 1][1]);
            }
            // Cys2Start uses the same end-based extrapolation, so it may exceed the index length. The
            // GetSummary checks compare against the length for this reason.
            if (gs.Features.ContainsKey(GeneFeatures.Cys2Start) && 
                !pair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {
                pair.Features.Add(GeneFeatures.Cys2Start, gs.Features[GeneFeatures.Cys2Start] + 
                    pair.Index.Length - 1 - pair.Index[pair.Index.Length - 1][1]);
            }
            if (gs.Features.ContainsKey(GeneFeatures.JInvStart) &&
                !pair.Features.ContainsKey(GeneFeatures.JInvStart))
            {
                // JInvStart is extrapolated from the start of the alignment instead. For example, JInvStart at
                // germline position 10 with the first column at germline 4 gives 6, and it can be
                // negative.
                pair.Features.Add(GeneFeatures.JInvStart, gs.Features[GeneFeatures.JInvStart] -
                    pair.Index[0][1]);
            }
        }

        /// <summary>
        /// Transfers this pair's own germline features into its polynucleotide pair.
        /// </summary>
        public void TransferFeatures()
        {
            QueryGermlineGenePair<T, U>.TransferFeatures(PolynucleotidePair, germlineGene);
        }
    }
}
