/*
 * Parses a nucleotide query into V, J and, for heavy chains, D germline segment hits, and cuts out
 * a CDR3 slice. ProcessVDJ aligns the whole query against the V library and cuts it just past the
 * V hit's second cysteine. It seeds the J search's first column with the V alignment's running
 * scores, then seeds a D search on the stretch before the J start with V and J scores. Every
 * search goes through evaluateSegments, which uses one shared PairwiseAligner and
 * NucleotideComparer. Their query and reference are reset step by step, so the order of SetQuery
 * calls decides which coordinates the later score extensions use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMLib3;
using TBKMath;
using System.IO;

namespace ARPPLib
{
    public class ParseEngine<T>
    {
       

        /// <summary>
        /// Filled from the library dictionary by segment type; a type absent from the dictionary
        /// leaves its field unchanged, which is null right after construction.
        /// </summary>
        private GeneSegmentLibrary<byte> vLib, jLib, dLib;

        /// <summary>
        /// Largest number of ungapped columns that ExtendScoresRight or ExtendScoresLeft add to one
        /// alignment.
        /// </summary>
        static int maxExtent = 6;
        public ChainType Chain;
        /// <summary>
        /// When true, heavy-chain parsing runs a second D search after the first D hit and writes
        /// both results to AuxiliaryInformation.
        /// </summary>
        public bool SeekDDFusions = false;

        public static int Cys2PosCutOff = 3;

        public string OutputPath { get; set; }
        public string StatusMessage;

        private PairwiseAligner<T, byte> aligner;
        /// <summary>
        /// Aligner matrix size: dim0 query positions by dim1 reference positions, where dim1 is
        /// taken from the V library's longest segment.
        /// </summary>
        private int dim0, dim1;
        /// <summary>
        /// Shared with the aligner; ProcessVDJ points its query at the full query, then the trimmed
        /// J query, then the D query, and the static extenders point its reference at each pair's
        /// germline.
        /// </summary>
        private NucleotideComparer<T, byte> comparer;
        /// <summary>
        /// Counts ProcessVDJ calls that reach the final return; the early returns skip the
        /// increment.
        /// </summary>
        static int counter = 0;

        public ParseEngine(int maxSeqLength, Dictionary<SegmentType, GeneSegmentLibrary<byte>> libraries, ChainType chain, double vthreshold, double jthreshold, double dthreshold, NucleotideComparer<T, byte> _comparer)
        {
            comparer = _comparer;

            // These assignments run after the field initializers, so the 4.6 defaults only hold if
            // a caller passes 4.6.
            vDeltaThreshold = vthreshold;
            dDeltaThreshold = dthreshold;
            jDeltaThreshold = jthreshold;


            Chain = chain;

            foreach (SegmentType type in libraries.Keys)
            {
                switch (type)
                {
                    case SegmentType.V:
                        vLib = libraries[type];
                        break;
                    case SegmentType.D:
                        dLib = libraries[type];
                        break;
                    case SegmentType.J:
                        jLib = libraries[type];
                        break;
                    default:
                        break;
                }
            }

            // A V library is required here because its MaxLength sizes the single aligner that
            // serves the V, J and D searches alike.
            dim1 = vLib.MaxLength;
            dim0 = maxSeqLength;
            aligner = new PairwiseAligner<T, byte>(dim0, dim1, comparer);
            OutputPath = Directory.GetCurrentDirectory();            

        }

        /// <summary>
        /// Runs a tiered search over gshl.GeneSegmentTree: level 0 holds groups under the key
        /// "NULL", level 1 segments keyed by group name and level 2 segments keyed by a level-1
        /// segment's name. Level-1 hits are found by full alignment and traceback, while level-2
        /// children are scored along their parent's alignment without being realigned. Each hit
        /// gets the germline's features transferred onto its pair.
        /// </summary>
        public ScoreKeeper<QueryGermlineGenePair<T, byte>> evaluateSegments(Polynucleotide<T> query, GeneSegmentLibrary<byte> gshl, double[] defaultScores, double threshold)
        {
            // The first matrix column comes from defaultScores; this is how ProcessVDJ carries V
            // scores into the J search and V plus J scores into the D search.
            aligner.SetFirstColumn(defaultScores);
            bool EvaluateAll = false;
            double Q = defaultScores[query.Seq.Length - 1];           

            ScoreKeeper<QueryGermlineGenePair<T, byte>> scorer = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();

            ScoreKeeper<String> sk = new ScoreKeeper<String>();

            int[] rowData;
            // With more than one root group, a cheap first pass scores each root-level segment
            // without traceback, and only children of names surviving sk.Purge are aligned.
            if (gshl.GeneSegmentTree[0]["NULL"].Count > 1)
            {
                
                    foreach (GeneSegment<byte> gs in gshl.GeneSegmentTree[0]["NULL"])
                    {
                        aligner.SetReference(gs.Pn);

                        rowData = aligner.FillScoreMatrix(EvaluateAll);

                        // Compared with the running top score, so an early weaker hit can be kept;
                        // for example with threshold 4.6 and top 100, a score of 95.4 or more is
                        // added.
                        if (aligner.AlignmentScore >= sk.TopScore - threshold)
                        {
                            sk.Add(gs.Pn.Name, aligner.AlignmentScore);
                        }

                    }
                

                sk.Purge(threshold);

                for (int i = 0; i < sk.Count; i++)
                {
                    // Children are looked up by the name that the first pass stored in sk.
                    foreach (GeneSegment<byte> gs in gshl.GeneSegmentTree[1][sk[i].Item])
                    {
                        aligner.SetReference(gs.Pn);

                        rowData = aligner.FillScoreMatrix(EvaluateAll);

                        if (aligner.AlignmentScore >= scorer.TopScore - threshold)
                        {

                            // Traceback is only paid for candidates that pass the threshold check.
                            PolynucleotidePair<T, byte> temppair = aligner.TraceBack(rowData);

                            // An empty traceback yields no aligned columns and is not recorded.
                            if (temppair.Index.Length > 0)
                            {

                                scorer.Add(new QueryGermlineGenePair<T, byte>(temppair, gs), aligner.AlignmentScore);
                                QueryGermlineGenePair<T, byte>.TransferFeatures(temppair, gs);
                                

                            }
                        }

                    }

                }
            }
            else
            {
                // Single root group: every level-1 segment in every list is aligned directly.
                foreach (List<GeneSegment<byte>> lgs in gshl.GeneSegmentTree[1].Values)
                {
                    foreach (GeneSegment<byte> gs in lgs)
                    {

                        aligner.SetReference(gs.Pn);

                        rowData = aligner.FillScoreMatrix(EvaluateAll);

                        if (aligner.AlignmentScore >= scorer.TopScore - threshold)
                        {
                            PolynucleotidePair<T, byte> temppair = aligner.TraceBack(rowData);

                            if (temppair.Index.Length > 0)
                            {

                                    scorer.Add(new QueryGermlineGenePair<T, byte>(temppair, gs), aligner.AlignmentScore);
                                    QueryGermlineGenePair<T, byte>.TransferFeatures(temppair, gs);

                            }


                        }



                    }
                }
            }
            

        

            PolynucleotidePair<T, byte> phony;
            double s; 

            // q is taken before this loop adds any level-2 children to scorer.
            for (int q = scorer.Count, i = 0; i < q; i++)
            {
                if (gshl.GeneSegmentTree[2].ContainsKey(scorer[i].Item.GermlineGene.Pn.Name))
                {
                    foreach (GeneSegment<byte> gs in gshl.GeneSegmentTree[2][scorer[i].Item.GermlineGene.Pn.Name])
                    {
                        // The child reuses the parent's query and aligned columns with its own
                        // reference, so it is scored along the parent's path without a new
                        // alignment.
                        phony = new PolynucleotidePair<T, byte>(scorer[i].Item.Query, gs.Pn);
                        phony.Index = scorer[i].Item.PolynucleotidePair.Index;
                                
                        // ScoreAlignedPair reads the comparer, so its reference must be the child
                        // before scoring.
                        comparer.SetReference(phony.PolyNuc1);
                        s = aligner.ScoreAlignedPair(comparer, phony);

                        if (s >= scorer.TopScore - threshold)
                        {
                            scorer.Add(new QueryGermlineGenePair<T, byte>(phony, gs), s);
                            QueryGermlineGenePair<T, byte>.TransferFeatures(phony, gs);
                        }

                    }
                }

                           

            }

            // Applies the threshold against the final top score, which can be higher than the
            // running top score seen when earlier entries were added.
            scorer.Purge(threshold);

            return scorer;

        }      

        private double vDeltaThreshold = 4.6, dDeltaThreshold = 4.6;
        private double jDeltaThreshold = 4.6;

        /// <summary>
        /// Returns V, J and D score lists and a CDR3. Each step that finds nothing returns empty
        /// lists for the later segments and an empty CDR3.
        /// </summary>
        public ParsedARFactors<T, byte> ProcessVDJ(Polynucleotide<T> pb, ChainType chain)
        {

            ParsedARFactors<T, byte> ans = new ParsedARFactors<T, byte>();
            // The comparer's query must be the full query for the V search and for the V
            // extensions below.
            comparer.SetQuery(pb);
            double[] _defaultScores = comparer.DefaultQueryScoreArray();            

            ScoreKeeper<QueryGermlineGenePair<T, byte>> vScores = evaluateSegments(pb, vLib, _defaultScores, vDeltaThreshold);

            if (vScores.TopItem == null)
            {
                ans.VScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.JScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.CDR3 = new T[0];
                return ans;
            }

            // This should never happen, but if it does, it won't crash the parse
            if (!vScores.TopItem.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {
                vScores.Purge(vDeltaThreshold);
                ans.VScores = vScores;
                ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.JScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.CDR3 = new T[0];
                return ans;
            }

            int cys2QueryStart, cys2EndColumn;

            // Cys2Start is an alignment column. Inside the alignment it maps through Index; beyond
            // it the query position is extrapolated as an ungapped run. For example, Cys2Start 103
            // with 100 columns whose last query position is 120 gives 103 + 120 - 99 = 124.
            if (vScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] < vScores.TopItem.PolynucleotidePair.Index.Length
                                && vScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] > -1)
            {
                cys2QueryStart = vScores.TopItem.PolynucleotidePair.Index[vScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start]][0];
            }
            else
            {
                cys2QueryStart = vScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start]
                                + vScores.TopItem.PolynucleotidePair.Index.Last()[0] - (vScores.TopItem.PolynucleotidePair.Index.Length - 1);
            }
            



            // The cysteine lies past the query's end, so there is nothing to cut for J.
            if (cys2QueryStart > pb.Seq.Length - 1)
            {
                vScores.Purge(vDeltaThreshold);
                ans.VScores = vScores;
                ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.JScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.CDR3 = new T[0];
                return ans;
            }

            vScores.Purge(vDeltaThreshold);
            ans.VScores = vScores;



            // cys2EndColumn is an alignment column, not a query position; it marks the column two past
            // the cysteine, where the V score is read as Q1.
            cys2EndColumn = vScores.TopItem.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 2;




            Polynucleotide<T> NewPol;
            // The query is cut at cys2QueryStart + 2, so NewPol starts on the cysteine codon's last base.
            // At least 6 bases must remain for the J search.
            int trimmed = vScores.TopItem.Query.Seq.Length - (cys2QueryStart + 2);
            if (trimmed < 6 || cys2EndColumn < 1)
            {
                ans.VScores = vScores;
                ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.JScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.CDR3 = new T[0];
                return ans;
            }


            NewPol = new Polynucleotide<T>(pb.Name, trimmed);
            // NewPol coordinates are offset by cys2QueryStart + 2 from the full query; the J
            // search and the CDR3 use NewPol positions.
            Array.Copy(pb.Seq, cys2QueryStart + 2, NewPol.Seq, 0, trimmed);

            // One default score per NewPol base; it becomes the J search's first column.
            double[] _defaultScores0 = new double[NewPol.Seq.Length];



            int counter = 0;
            double Q1;

            // Q1 is the V running score at the cut. Past the alignment's end it is extrapolated by
            // adding LogPi for each missing column.
            if (vScores.TopItem.PolynucleotidePair.Score.Length > cys2EndColumn - 1)
                Q1 = vScores.TopItem.PolynucleotidePair.Score[cys2EndColumn - 1];
            else
                Q1 = vScores.TopItem.PolynucleotidePair.Score.Last() + (cys2EndColumn - vScores.TopItem.PolynucleotidePair.Score.Length) * NucleotideEncoding<byte>.LogPi;

            // V scores past the cut, made relative to Q1, fill the first slots; columns whose
            // query index is negative add no slot, so slots stay one per NewPol base.
            for (int i = cys2EndColumn; i < vScores.TopItem.PolynucleotidePair.Score.Length; i++)
            {
                if (vScores.TopItem.PolynucleotidePair.Index[i][0] >= 0)
                {
                    _defaultScores0[counter] = vScores.TopItem.PolynucleotidePair.Score[i] - Q1;
                    counter++;
                }

            }

            // No V coverage beyond the cut: the first slot gets the background score of the first
            // base after the cut, as the running sum below gives each later one.
            if (counter == 0)
            {
                _defaultScores0[0] = comparer.DefaultQueryScore(cys2QueryStart + 2);
                counter++;
            }




            // V pairs hold full-query positions, so they must be extended before the comparer's
            // query switches to NewPol.
            for (int i = 0; i < vScores.Count; i++)
            {
                ParseEngine<T>.ExtendScoresRight(comparer, vScores[i].Item.PolynucleotidePair);
            }
            
            comparer.SetQuery(NewPol);

            // Past V coverage each slot is the previous slot plus NewPol's background score for
            // that base.
            for (; counter < _defaultScores0.Length; counter++)
            {
                _defaultScores0[counter] = _defaultScores0[counter - 1] + comparer.DefaultQueryScore(counter);
            }



            ScoreKeeper<QueryGermlineGenePair<T, byte>> jScores = evaluateSegments(NewPol, jLib, _defaultScores0, jDeltaThreshold);
            jScores.Purge(jDeltaThreshold);

            ans.JScores = jScores;
            // No J candidate: D and the CDR3 are returned empty, as when no V is found.
            if (jScores.TopItem == null)
            {
                ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                ans.CDR3 = new T[0];
                return ans;
            }
              


            ScoreKeeper<QueryGermlineGenePair<T, byte>>_dScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
            int jStartPosition;
            bool IndexWasFeatureDerived = true;
            // If the J top hit has no JInvStart feature inside its alignment, the last aligned
            // column is used instead, and no CDR3 is reported.
            if (jScores.TopItem.PolynucleotidePair.Features.ContainsKey(GeneFeatures.JInvStart)
                && jScores.TopItem.PolynucleotidePair.Features[GeneFeatures.JInvStart] > -1
                && jScores.TopItem.PolynucleotidePair.Features[GeneFeatures.JInvStart] < jScores.TopItem.PolynucleotidePair.Index.Length)
                jStartPosition = jScores.TopItem.PolynucleotidePair.Features[GeneFeatures.JInvStart];
            else
            {
                jStartPosition = jScores.TopItem.PolynucleotidePair.Index.Length - 1;
                IndexWasFeatureDerived = false;
            }
            // The CDR3 runs from NewPol position 1, the first base after the cysteine codon, up to
            // the base before the J query position. A J start at position 40 gives 39 bases.
            int cdr3Length = jScores.TopItem.PolynucleotidePair.Index[jStartPosition][0] - 1;

            if (IndexWasFeatureDerived && cdr3Length > 0)
            {

                ans.CDR3 = new T[cdr3Length];
                Array.Copy(NewPol.Seq, 1, ans.CDR3, 0, cdr3Length);
            }
            else
            {
                ans.CDR3 = new T[0];
            }


             
            
            // Only heavy chains get a D search; other chains only have their J alignments
            // extended.
            if (chain == ChainType.Heavy)
            {

                // From the J hit's first query base up to the J start column, the default scores
                // are replaced by the J alignment's running scores, which seed the D search.
                counter = jScores.TopItem.PolynucleotidePair.Index[0][0];
                for (int i = 0; i <= jStartPosition; i++)
                {
                    if (jScores.TopItem.PolynucleotidePair.Index[i][0] >= 0)
                    {
                        _defaultScores0[counter] = jScores.TopItem.PolynucleotidePair.Score[i];
                        counter++;
                    }

                }



                // Converts the J start column to a NewPol position; this must happen before
                // ExtendScoresLeft shifts the J Index and features.
                jStartPosition = jScores.TopItem.PolynucleotidePair.Index[jStartPosition][0] + (jStartPosition > 0 ? 0 : 1);


                for (int i = 0; i < jScores.Count; i++)
                {
                    ParseEngine<T>.ExtendScoresLeft(comparer, jScores[i].Item.PolynucleotidePair);
                }

                // the VD-junction

                if (jStartPosition > 4)
                {

                    // Only the NewPol prefix before the J start, at least 5 bases long, is
                    // searched for D, and the comparer is repointed to it first.
                    Polynucleotide<T> NewPol2 = new Polynucleotide<T>(pb.Name, jStartPosition);
                    Array.Copy(NewPol.Seq, NewPol2.Seq, jStartPosition);

                    comparer.SetQuery(NewPol2);
                    _dScores = evaluateSegments(NewPol2, dLib, _defaultScores0, dDeltaThreshold);


                    // DD EXPERIMENTAL
                    if(SeekDDFusions)
                    {
                        // Second D search: up to the first D hit the scores from _defaultScores0
                        // are kept, the first D's running scores are then inserted, and the later
                        // slots follow the per-base steps of _defaultScores0. The second search
                        // can then pick a D downstream of the first one.
                        double[] _defaultScores1 = new double[jStartPosition + 1];

                        Array.Copy(_defaultScores0, 0, _defaultScores1, 0, _dScores.TopItem.PolynucleotidePair.Index[0][0]);
                        counter = _dScores.TopItem.PolynucleotidePair.Index[0][0];
                        for (int i = 0; i < _dScores.TopItem.PolynucleotidePair.Index.Length; i++)
                        {
                            if (_dScores.TopItem.PolynucleotidePair.Index[i][0] >= 0)
                            {
                                _defaultScores1[counter] = _dScores.TopItem.PolynucleotidePair.Score[i];
                                counter++;
                            }

                        }

                        for (; counter < _defaultScores1.Length; counter++)
                        {
                            _defaultScores1[counter] = _defaultScores1[counter - 1] + _defaultScores0[counter] - _defaultScores0[counter - 1];
                        }

                        ScoreKeeper<QueryGermlineGenePair<T, byte>> dScores2 = evaluateSegments(NewPol2, dLib, _defaultScores1, dDeltaThreshold);
                        dScores2.Purge(dDeltaThreshold);


                        // The second D's score is made relative to the seed score at its last
                        // query position.
                        dScores2.TopItem.PolynucleotidePair.AlignmentScore = dScores2.TopItem.PolynucleotidePair.Score.Last() - _defaultScores1[(dScores2.TopItem.PolynucleotidePair.Index.Last())[0]];
                        // Tab-separated output: first D name, its first and last query positions,
                        // the second D's allele name, its relative score, and its first and last
                        // query positions.
                        ans.AuxiliaryInformation = _dScores.TopItem.GermlineGene.Pn.Name + "\t" + _dScores.TopItem.PolynucleotidePair.Index[0][0] + "\t" + _dScores.TopItem.PolynucleotidePair.Index.Last()[0]
                                                 + "\t" + dScores2.TopItem.GermlineGene.AlleleName + "\t" + (dScores2.TopItem.PolynucleotidePair.Score.Last() - _defaultScores1[(dScores2.TopItem.PolynucleotidePair.Index.Last())[0]])
                                                    + "\t" + dScores2.TopItem.PolynucleotidePair.Index[0][0] + "\t" + dScores2.TopItem.PolynucleotidePair.Index.Last()[0];
                    }


                    _dScores.Purge(dDeltaThreshold);
                    List<int> Bads = new List<int>();
                    // The D pairs use NewPol2 positions, which match the comparer's current query.
                    for (int i = 0; i < _dScores.Count; i++)
                    {
                        // Extends out the extendible parts of the d alignment
                        ParseEngine<T>.ExtendScoresRight(comparer, _dScores[i].Item.PolynucleotidePair);
                        ParseEngine<T>.ExtendScoresLeft(comparer, _dScores[i].Item.PolynucleotidePair);
                        // D candidates lacking a non-negative Last index after extension are
                        // dropped.
                        if (!_dScores[i].Item.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Last)
                                || _dScores[i].Item.PolynucleotidePair.Features[GeneFeatures.Last] < 0)
                            Bads.Add(i);

                    }

                    // Removing from the highest index down keeps the remaining stored indices
                    // valid.
                    for (int i = Bads.Count - 1; i >= 0; i--)
                    {
                        _dScores.RemoveAt(Bads[i]);
                    }


                    ans.DScores = _dScores;
                }
                else
                {
                    ans.DScores = new ScoreKeeper<QueryGermlineGenePair<T, byte>>();
                }

             


            }
            else
            {
                for (int i = 0; i < jScores.Count; i++)
                {
                    ParseEngine<T>.ExtendScoresLeft(comparer, jScores[i].Item.PolynucleotidePair);
                }

            }


            // The local counter declared above shadows the static field, so the class name is
            // needed to reach it.
            ParseEngine<T>.counter++;

            return ans;


        }




        /// <summary>
        /// Aligns one query to the V library and returns the top V pair. The aligner is rebuilt
        /// when the query is longer than dim0.
        /// </summary>
        public PolynucleotidePair<T, byte> AlignToVH(Polynucleotide<T> p)
        {
            dim1 = vLib.MaxLength;

            if (p.Seq.Length > dim0)
            {
                dim0 = p.Seq.Length;
                aligner = new PairwiseAligner<T, byte>(dim0, dim1, comparer);


            }

            if (aligner == null) aligner = new PairwiseAligner<T, byte>(dim0, dim1, comparer);


            comparer.SetQuery(p);
            double[] _defaultScores = comparer.DefaultQueryScoreArray();
            // A zero threshold keeps only hits that match or beat the running top score; the
            // result is then purged with vDeltaThreshold.
            double threshold = 0;



            ScoreKeeper<QueryGermlineGenePair<T, byte>> vScores = evaluateSegments(p, vLib, _defaultScores, threshold);


            vScores.Purge(vDeltaThreshold);

            return vScores.TopItem.PolynucleotidePair;

        }


        /// <summary>
        /// Replaces only the libraries present in the dictionary. dim1 is refreshed from the V
        /// library but the aligner is not rebuilt here, so AlignToVH reads the new dim1 the next
        /// time it builds an aligner.
        /// </summary>
        public void AddLibraries(Dictionary<SegmentType, GeneSegmentLibrary<byte>> libraries)
        {
            foreach (SegmentType type in libraries.Keys)
            {
                switch (type)
                {
                    case SegmentType.V:
                        vLib = libraries[type];
                        break;
                    case SegmentType.D:
                        dLib = libraries[type];
                        break;
                    case SegmentType.J:
                        jLib = libraries[type];
                        break;
                    default:
                        break;
                }
            }

            dim1 = vLib.MaxLength;
        }




        /// <summary>
        /// The first entry in enumeration order is taken as the top. ans[0] is its value, and
        /// ans[1] and ans[2] sum the values of all entries, the top included, whose first or second
        /// ParseName part matches the top's. For example, A 0.6, B 0.3 sharing part 0 only, and C
        /// 0.1 sharing nothing give {0.6, 0.9, 0.6}. A null input yields three NaN values, while an
        /// empty dictionary makes First() throw.
        /// </summary>
        public static double[] ComputeProbabilities(Dictionary<PolynucleotidePair<T, byte>, double> pairProbs)
        {
            if (pairProbs == null)
                return new double[] { double.NaN, double.NaN, double.NaN };
            double[] ans = new double[3];

            ans[0] = pairProbs.First().Value;



            string topName = pairProbs.First().Key.PolyNuc1.Name;

            string[] topInfo = GeneSegmentLibraryBuilder.ParseName(topName);
            foreach (KeyValuePair<PolynucleotidePair<T, byte>, double> pair in pairProbs)
            {
                string name = pair.Key.PolyNuc1.Name;
                string[] testInfo = GeneSegmentLibraryBuilder.ParseName(name);

                for (int i = 0; i < 2; i++)
                {
                    if (testInfo[i] == topInfo[i]) ans[i + 1] += pair.Value;
                }

            }

            return ans;


        }


        /// <summary>
        /// Same computation as the pair overload, with the germline names given directly as keys.
        /// </summary>
        public static double[] ComputeProbabilities(Dictionary<string, double> pairProbs)
        {
            if (pairProbs == null)
                return new double[] { double.NaN, double.NaN, double.NaN };
            double[] ans = new double[3];

            ans[0] = pairProbs.First().Value;

            string topName = pairProbs.First().Key;

            string[] topInfo = GeneSegmentLibraryBuilder.ParseName(topName);
            foreach (KeyValuePair<string, double> pair in pairProbs)
            {
                string name = pair.Key;
                string[] testInfo = GeneSegmentLibraryBuilder.ParseName(name);

                for (int i = 0; i < 2; i++)
                {
                    if (testInfo[i] == topInfo[i]) ans[i + 1] += pair.Value;
                }

            }

            return ans;


        }


        /// <summary>
        /// Appends up to maxExtent ungapped diagonal columns after the last aligned column, each
        /// adding its ComparisonScore to the previous running score. The comparer's query must use
        /// the same coordinates as PolyNuc0. For example, with the last column at (50, 200), a
        /// 54-base query and a 210-base reference, the extent is min(6, 3, 10) = 3, adding (51,
        /// 201) to (53, 203).
        /// </summary>
        public static void ExtendScoresRight(NucleotideComparer<T, byte> comparer, PolynucleotidePair<T, byte> _pair)
        {
            comparer.SetReference(_pair.PolyNuc1);
            int queryStart = _pair.Index[_pair.Index.Length - 1][0] + 1;
            int referenceStart = _pair.Index[_pair.Index.Length - 1][1] + 1;
            int extent = Math.Min(maxExtent, Math.Min(_pair.PolyNuc0.Seq.Length - queryStart, _pair.PolyNuc1.Seq.Length - referenceStart));
            if (extent <= 0) return;

            double[] newScores = new double[_pair.Index.Length + extent];
            int[][] newIndex = new int[_pair.Index.Length + extent][];
            Array.Copy(_pair.Index, newIndex, _pair.Index.Length);

            for (int k = 0; k < extent; k++)
            {
                newScores[_pair.Index.Length + k] = comparer.ComparisonScore(queryStart + k, referenceStart + k)
                                + (k == 0 ? _pair.Score[_pair.Index.Length - 1] : newScores[_pair.Index.Length + k - 1]);
                newIndex[_pair.Index.Length + k] = new int[] { queryStart + k, referenceStart + k };
            }

            Array.Copy(_pair.Score, newScores, _pair.Index.Length);
            _pair.Score = newScores;
            _pair.Index = newIndex;
        }


        /// <summary>
        /// Prepends up to maxExtent ungapped columns before the first aligned column. Each new
        /// score is the score to its right minus that right-hand column's ComparisonScore, so
        /// Score[i] stays the running total through column i. For example, first column (10, 4)
        /// gives extent min(6, 10, 4) = 4 and new columns (6, 0) to (9, 3).
        /// </summary>
        public static void ExtendScoresLeft(NucleotideComparer<T, byte> comparer, PolynucleotidePair<T, byte> _pair)
        {
            comparer.SetReference(_pair.PolyNuc1);
            int queryStart = _pair.Index[0][0];
            int referenceStart = _pair.Index[0][1];
            int extent = Math.Min(maxExtent, Math.Min(queryStart, referenceStart));
            if (extent == 0) return;

            double[] newScores = new double[_pair.Score.Length + extent];
            int[][] newIndex = new int[_pair.Index.Length + extent][];
            Array.Copy(_pair.Index, 0, newIndex, extent, _pair.Index.Length);

            for (int k = extent; k > 0; k--)
            {
                newScores[k - 1] = (k == extent ? _pair.Score[0] : newScores[k])
                                - comparer.ComparisonScore(queryStart - extent + k, referenceStart - extent + k);
                newIndex[k - 1] = new int[] { queryStart - extent - 1 + k, referenceStart - extent - 1 + k };
            }

            Array.Copy(_pair.Score, 0, newScores, extent, _pair.Score.Length);
            _pair.Score = newScores;
            _pair.Index = newIndex;
            // Prepending moves every existing column right by extent, so feature column numbers
            // are shifted to match.
            ARPPUtilities.ShiftFeatures<T, byte>(_pair, extent);
        }


    }

}
