/*
 * Parses nucleotide queries into gene segments through a ParseEngine built from gene-segment
 * libraries and V, D and J score thresholds. Parse and AlignToVH handle single sequences. ParseAll
 * handles the Queries list, stores the results in ParsedResults and then raises
 * ParseCompletedEvent with the elapsed time and the number of controllers still running. That
 * count is a static field shared by every ParseController<T> of the same T: each constructor
 * increments it and each ParseAll call decrements it.
 */
using System;
using System.Collections.Generic;
using TBKMath;
using MMLib3;
using System.Diagnostics;
using System.Threading;


namespace ARPPLib
{
    /// <summary>
    /// Parse result holding the CDR3, the V, D and J score keepers and free-text auxiliary
    /// information; Parse returns a default instance, with every field null, for an over-long
    /// query.
    /// </summary>
    public struct ParsedARFactors<T, U>
    {
        public T[] CDR3;
        public ScoreKeeper<QueryGermlineGenePair<T, U>> VScores;
        public ScoreKeeper<QueryGermlineGenePair<T, U>> JScores;
        public ScoreKeeper<QueryGermlineGenePair<T, U>> DScores;
        
        public string AuxiliaryInformation;
    }

    public class ParseCompletedArgs : EventArgs
    {
        public int NumStillRunning;
        /// <summary>
        /// Raw Stopwatch ticks, not milliseconds; divide by Stopwatch.Frequency to get seconds.
        /// </summary>
        public long ElapsedTime;
        public ParseCompletedArgs(long elapsedtime, int numStillRunning)
        {
            ElapsedTime = elapsedtime;
            NumStillRunning = numStillRunning;
        }
    }

    public delegate void ParseCompletedEventHandler(object sender, ParseCompletedArgs e);

    public class ParseController<T>
    {
        public GeneSegmentLibraryCollection GSLCollection;
        public Dictionary<SegmentType, GeneSegmentLibrary<byte>> GeneSegmentLibraries;
        private ParseEngine<T> pEngine;
        /// <summary>
        /// Longest sequence the engine was built for; Parse rejects longer input, while ParseAll
        /// raises this value to fit.
        /// </summary>
        private int maxSeqLength;
        private List<Polynucleotide<T>> queries;

        private double vDeltaThresholdScore;
        private double dDeltaThresholdScore;
        private double jDeltaThresholdScore;

        /// <summary>
        /// Copied into the engine only by the constructors and by ParseAll's rebuild, so setting it
        /// later does not reach the current engine until ParseAll builds a new one.
        /// </summary>
        public bool SeekDDFusions = false;



        public List<Polynucleotide<T>> Queries
        {
            get { return queries; }
            set { queries = value; }
        }

        public ChainType Chain { get; set; }
        public double MutationFrequency { get; set; }
        public Species SourceSpecies { get; set; }
        
        public List<ParsedARFactors<T, byte>> ParsedResults { get; set; }

        /// <summary>
        /// Because the field is static in a generic class, there is one counter per closed type T;
        /// Interlocked keeps concurrent constructor and ParseAll updates from losing counts.
        /// </summary>
        private static int nThreads;
        
        private string outputPath;
        public string OutputPath 
        {
            get
            {
                return outputPath;
            }
            set
            {
                outputPath = value;
                // Forwards the path to the current engine; an engine rebuilt by ParseAll receives
                // the path again there.
                pEngine.OutputPath = outputPath;
            }
        }


        public event ParseCompletedEventHandler ParseCompletedEvent;

        private NucleotideComparer<T, byte> comparer;



        /// <summary>
        /// Uses the supplied collection, and its chain and species, as they are.
        /// </summary>
        public ParseController(int _maxSeqLength, double _epsilon, double vthreshold, double dthreshold, double jthreshold, GeneSegmentLibraryCollection gslc, 
            NucleotideComparer<T, byte> _comparer, bool seekDDFusions = false)
        {
            this.comparer = _comparer;
            this.Chain = gslc.Chain;
            this.SourceSpecies = gslc.SourceSpecies;
            this.maxSeqLength = _maxSeqLength;
            this.MutationFrequency = _epsilon;

            vDeltaThresholdScore = vthreshold;
            dDeltaThresholdScore = dthreshold;
            jDeltaThresholdScore = jthreshold;

            GSLCollection = gslc;

            this.GeneSegmentLibraries = GSLCollection.GeneSegmentLibraries;
            // ParseEngine takes the thresholds in V, J, D order, unlike this constructor's V, D, J
            // order.
            pEngine = new ParseEngine<T>(maxSeqLength, GeneSegmentLibraries, Chain, vthreshold, jthreshold, dthreshold, comparer);

            SeekDDFusions = seekDDFusions;
            pEngine.SeekDDFusions = seekDDFusions;

            Interlocked.Increment(ref ParseController<T>.nThreads);
        }
        public ParseController(int _maxSeqLength, double _epsilon, double vthreshold, double dthreshold, double jthreshold, ChainType chain, Species _species,
            NucleotideComparer<T, byte> _comparer, bool flattenLibraries = false, bool seekDDFusions = false)
        {
            this.comparer = _comparer;
            this.Chain = chain;
            this.SourceSpecies = _species;
            this.maxSeqLength = _maxSeqLength;
            this.MutationFrequency = _epsilon;

            vDeltaThresholdScore = vthreshold;
            dDeltaThresholdScore = dthreshold;
            jDeltaThresholdScore = jthreshold;

            // Builds a fresh collection; when flattenLibraries is set, each library is flattened
            // in place before the engine is built from it.
            GSLCollection = new GeneSegmentLibraryCollection(Chain, SourceSpecies, false);
            this.GeneSegmentLibraries = GSLCollection.GeneSegmentLibraries;
            if (flattenLibraries)
            {
                foreach (var x in GSLCollection.GeneSegmentLibraries)
                {
                    GeneSegmentLibraryBuilder.Flatten(x.Value);
                }
            }
            pEngine = new ParseEngine<T>(maxSeqLength, GeneSegmentLibraries, chain, vthreshold, jthreshold, dthreshold, comparer);

            SeekDDFusions = seekDDFusions;
            pEngine.SeekDDFusions = seekDDFusions;

            Interlocked.Increment(ref ParseController<T>.nThreads);
        }

        protected void OnParseCompletedEvent(ParseCompletedArgs e)
        {
            // The local copy keeps a subscriber that is removed between the null check and the
            // call from causing a null invocation.
            ParseCompletedEventHandler handler = ParseCompletedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public ParsedARFactors<T, byte> Parse(Polynucleotide<T> pn, ChainType chain)
        {
            if (pn.Seq.Length > maxSeqLength)
            {
                // Over-long queries are not parsed; unlike ParseAll, this path never grows the
                // engine.
                return new ParsedARFactors<T, byte>();
            }
            // Libraries are added to the engine again on every call, before processing.
            pEngine.AddLibraries(GeneSegmentLibraries);
            return pEngine.ProcessVDJ(pn, chain);
        }

        public PolynucleotidePair<T, byte> AlignToVH(Polynucleotide<T> pn)
        {
            pEngine.AddLibraries(GeneSegmentLibraries);
            return pEngine.AlignToVH(pn);
        }

        /// <summary>
        /// Requires Queries to be set; ParsedResults is replaced and gets one entry per query, in
        /// the same order as Queries.
        /// </summary>
        public void ParseAll()
        {
            Stopwatch stopper = new Stopwatch();
            stopper.Start();
            // For example, query lengths 300 and 450 with maxSeqLength 400 give a maxQueryLength
            // of 450, so the engine is rebuilt for 450.
            int maxQueryLength = 0;
            foreach (var q in queries)
            {
                if (q.Seq.Length > maxQueryLength)
                {
                    maxQueryLength = q.Seq.Length;
                }
            }
            // The engine is rebuilt for the longest query, and SeekDDFusions and OutputPath are
            // reapplied because the new engine starts with its own defaults.
            if (maxQueryLength > maxSeqLength)
            {
                maxSeqLength = maxQueryLength;

                pEngine = new ParseEngine<T>(maxSeqLength, GeneSegmentLibraries, Chain, vDeltaThresholdScore, jDeltaThresholdScore, dDeltaThresholdScore, comparer);
                pEngine.SeekDDFusions = SeekDDFusions;
                if (outputPath != null) pEngine.OutputPath = outputPath;

            }

            ParsedResults = new List<ParsedARFactors<T, byte>>();
            foreach (var pn in queries)
            {
                // Every query is parsed with the controller's Chain, not with a chain passed per
                // query as in Parse.
                ParsedResults.Add(pEngine.ProcessVDJ(pn, Chain));
            }

            // The value after this decrement is what handlers see as NumStillRunning; calling
            // ParseAll twice decrements the count twice.
            int stillRunning = Interlocked.Decrement(ref ParseController<T>.nThreads);
            stopper.Stop();
            var e = new ParseCompletedArgs(stopper.ElapsedTicks, stillRunning);
            OnParseCompletedEvent(e);
        }
    }
}
