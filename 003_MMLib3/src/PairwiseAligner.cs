/*
 * Aligns a query against a reference with a three-layer dynamic program, and can also rescore an
 * existing alignment path. Pair and gap scores come from a NucleotideComparer. cumulativeScore0
 * and cumulativeScore1 hold running totals of default scores, added for positions before or after
 * the aligned region. The usual order is to set the query and reference (or take them from the
 * comparer at construction), then call FillScoreMatrix for the best end cell, then pass that cell
 * to TraceBack. Matrices are sized to the largest lengths seen and reused for shorter sequences.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace MMLib3
{
    public class PairwiseAligner<T, U>
    {

        /// <summary>
        /// Indexed [query, reference, layer]. Layer 0 scores paths ending in a query-only step
        /// (insertion), layer 1 paths ending in a compared pair, and layer 2 paths ending in a
        /// reference-only step (deletion).
        /// </summary>
        double[, ,] scoreMatrix;
        /// <summary>
        /// For each cell and layer, the layer at the predecessor cell the best path came from; -1
        /// in layer 1 marks where an alignment starts.
        /// </summary>
        int[, ,] traceBackMatrix;
        /// <summary>
        /// Entry k is the sum of per-position query scores for positions 0 to k; differences
        /// between entries price query stretches left outside the alignment.
        /// </summary>
        double[] cumulativeScore0;
        /// <summary>
        /// Same running totals over the reference; they are zero by default, so unaligned reference
        /// positions cost nothing unless set.
        /// </summary>
        double[] cumulativeScore1;

        /// <summary>
        /// dimQuery and dimReference are the current lengths. The Physical fields are allocated
        /// sizes, which only grow, so a shorter sequence reuses larger matrices.
        /// </summary>
        int dimQuery;
        int dimQueryPhysical = -1;
        int dimReference;
        int dimReferencePhysical = -1;

        public double AlignmentScore { get; protected set; }

        NucleotideComparer<T, U> comparer;

        /// <summary>
        /// Uses the given array directly as running totals, not as per-position scores; it must
        /// hold at least as many entries as the query.
        /// </summary>
        public void SetFirstColumn(double[] values)
        {
            cumulativeScore0 = values;
        }
        /// <summary>
        /// Fills running totals from the comparer's default query scores, e.g. defaults -1, -2, -1
        /// give -1, -3, -4. An empty query leaves the array untouched.
        /// </summary>
        public void SetFirstColumn()
        {
            if (dimQuery < 1)
                return;
            cumulativeScore0[0] = comparer.DefaultQueryScore(0);
            for (int iIndex = 1; iIndex < dimQuery; iIndex++)
                cumulativeScore0[iIndex] = cumulativeScore0[iIndex - 1] + comparer.DefaultQueryScore(iIndex);

        }

        /// <summary>
        /// Constant score per position, so entry k is (k+1) times defaultValue.
        /// </summary>
        public void SetFirstColumn(double defaultValue)
        {
            if (dimQuery < 1)
                return;
            cumulativeScore0[0] = defaultValue;
            for (int iIndex = 1; iIndex < dimQuery; iIndex++)
                cumulativeScore0[iIndex] = cumulativeScore0[iIndex - 1] + defaultValue;
        }

        public void SetFirstRow(double[] values)
        {
            cumulativeScore1 = values;
        }
        /// <summary>
        /// With the default 0 every entry is zero, so skipped reference ends are free.
        /// </summary>
        public void SetFirstRow(double value = 0)
        {
            if (dimReference < 1)
                return;
            cumulativeScore1[0] = value;
            for (int iIndex = 1; iIndex < dimReference; iIndex++)
                cumulativeScore1[iIndex] = cumulativeScore1[iIndex - 1] + value;
        }

        /// <summary>
        /// Takes lengths from the comparer's query and reference (0 when missing), allocates
        /// exactly those sizes, and fills both running totals.
        /// </summary>
        public PairwiseAligner(NucleotideComparer<T, U> _comparer)
        {
            comparer = _comparer;
            if (_comparer.GetQuery() == null)
                dimQuery = dimQueryPhysical = 0;
            else
                dimQuery = dimQueryPhysical = _comparer.GetQuery().Seq.Length;
            if (_comparer.GetReference() == null)
                dimReference = dimReferencePhysical = 0;
            else
                dimReference = dimReferencePhysical = _comparer.GetReference().Seq.Length;
            scoreMatrix = new double[dimQueryPhysical, dimReferencePhysical, 3];
            traceBackMatrix = new int[dimQueryPhysical, dimReferencePhysical, 3];
            cumulativeScore0 = new double[dimQueryPhysical];
            cumulativeScore1 = new double[dimReferencePhysical];
            SetFirstColumn();
            SetFirstRow();
        }

        /// <summary>
        /// Allocates for the given sizes without reading the comparer's sequences; the running
        /// totals stay zero until a SetFirst or Set method fills them.
        /// </summary>
        public PairwiseAligner(int _dim0, int _dim1, NucleotideComparer<T, U> _comparer)
        {
            comparer = _comparer;
            dimQuery = dimQueryPhysical = _dim0;
            dimReference = dimReferencePhysical = _dim1;
            scoreMatrix = new double[dimQueryPhysical, dimReferencePhysical, 3];
            traceBackMatrix = new int[dimQueryPhysical, dimReferencePhysical, 3];
            cumulativeScore0 = new double[dimQueryPhysical];
            cumulativeScore1 = new double[dimReferencePhysical];
        }

        void allocateMatrices()
        {
            scoreMatrix = new double[dimQueryPhysical, dimReferencePhysical, 3];
            traceBackMatrix = new int[dimQueryPhysical, dimReferencePhysical, 3];
            cumulativeScore0 = new double[dimQueryPhysical];
            cumulativeScore1 = new double[dimReferencePhysical];
        }

        /// <summary>
        /// Installs the query in the comparer and grows storage only when it is longer than before.
        /// It then recomputes the query totals or adopts defaultScores as given totals. Growing
        /// replaces the score and traceback matrices, so FillScoreMatrix must run again.
        /// </summary>
        public void SetQuery(Polynucleotide<T> p, double[] defaultScores = null)
        {
            comparer.SetQuery(p);
            dimQuery = p.Seq.Length;
            if (dimQuery > dimQueryPhysical)
            {
                dimQueryPhysical = dimQuery;
                scoreMatrix = new double[dimQueryPhysical, dimReferencePhysical, 3];
                traceBackMatrix = new int[dimQueryPhysical, dimReferencePhysical, 3];
                cumulativeScore0 = new double[dimQueryPhysical];
            }
            if (defaultScores == null)
                SetFirstColumn();
            else
                SetFirstColumn(defaultScores);
        }
        /// <summary>
        /// Reference-side counterpart of SetQuery; growing reallocates the shared matrices but
        /// leaves the query totals in place.
        /// </summary>
        public void SetReference(Polynucleotide<U> p, double[] defaultScores = null)
        {
            comparer.SetReference(p);
            dimReference = p.Seq.Length;
            if (dimReference > dimReferencePhysical)
            {
                dimReferencePhysical = dimReference;
                scoreMatrix = new double[dimQueryPhysical, dimReferencePhysical, 3];
                traceBackMatrix = new int[dimQueryPhysical, dimReferencePhysical, 3];
                cumulativeScore1 = new double[dimReferencePhysical];
            }
            if (defaultScores == null)
                SetFirstRow();
            else
                SetFirstRow(defaultScores);
        }

        /// <summary>
        /// Rescores a given path against this aligner's query totals. It extends the path
        /// diagonally back to the nearest sequence start and forward to the nearest sequence end.
        /// It then accumulates scores along the path, allowing a restart at any compared pair, and
        /// picks the best end and the restart before it. That stretch overwrites the pair's Index,
        /// Score and AlignmentScore. Indices of PolyNuc0 are looked up in cumulativeScore0, so
        /// those totals must cover it.
        /// </summary>
        public double ScoreAlignedPair(NucleotideComparer<T, U> _comparer, PolynucleotidePair<T, U> _pair)
        {
            // An empty path scores as the lowest double and the pair is left unchanged.
            if (_pair.Index.Length == 0)
                return double.MinValue;
            // lowerStart counts the diagonal steps that fit before the first pair, e.g. a first
            // pair of {5,3} gives 3 and an extended start at {2,0}.
            int lowerStart = Math.Min(_pair.Index[0][0], _pair.Index[0][1]);
            int localStart0 = _pair.Index[0][0] - lowerStart;
            int localStart1 = _pair.Index[0][1] - lowerStart;
            int[] end = _pair.Index.Last();
            // lowerEnd counts the diagonal steps that fit after the last pair, e.g. lengths 10 and
            // 8 with a last pair of {6,5} give min(4,3)-1 = 2, adding {7,6} and {8,7}.
            int lowerEnd = Math.Min(_pair.PolyNuc0.Seq.Length - end[0], _pair.PolyNuc1.Seq.Length - end[1]) - 1;
            int cumulativeIndex0 = end[0] + lowerEnd;
            double Score0 = 0;
            // Query positions before the extended start are charged their running total.
            if (localStart0 > 0)
                Score0 = cumulativeScore0[localStart0 - 1];
            // Node lowerStart is the path's own first pair, so the main loop below starts at
            // column 1.
            int nnodes = _pair.Index.Length + lowerStart + lowerEnd;
            double[] scores = new double[nnodes];
            int[] trackback = new int[nnodes];
            int[][] indices = new int[nnodes][];
            scores[0] = Score0 + comparer.ComparisonScore(localStart0, localStart1);
            trackback[0] = 1; // Always take upper path on beginning.
            indices[0] = new int[] { localStart0, localStart1 };
            // Backward extension: each node takes the larger of continuing from the previous node
            // and restarting after the query prefix; trackback 0 means continue and 1 means
            // restart.
            for (int iIndex = 1; iIndex < lowerStart + 1; iIndex++)
            {
                int c0 = localStart0 + iIndex, c1 = localStart1 + iIndex;
                scores[iIndex] = comparer.ComparisonScore(c0, c1);
                if (scores[iIndex - 1] > cumulativeScore0[c0 - 1])
                {
                    scores[iIndex] += scores[iIndex - 1];
                    trackback[iIndex] = 0;
                }
                else
                {
                    scores[iIndex] += cumulativeScore0[c0 - 1];
                    trackback[iIndex] = 1;
                }
                indices[iIndex] = new int[] { c0, c1 };
            }
            // If lowerEnd is negative, the last pair lies past the end of a sequence and is left
            // out.
            for (int columnEnd = _pair.Index.Length + Math.Min(0, lowerEnd), column = 1; column < columnEnd; column++)
            {
                int local1 = _pair.Index[column][1];
                // A reference index equal to the reference length lies past its end; the path is
                // cut here and nnodes drops by the columns not visited.
                if (local1 == _pair.PolyNuc1.Seq.Length)
                {
                    nnodes -= columnEnd - column;
                    break;
                }
                int localSub = lowerStart + column;
                int local0 = _pair.Index[column][0];
                // Compared pair: the same continue-or-restart choice as in the backward extension.
                if (local0 > -1 && local1 > -1)
                {
                    scores[localSub] = comparer.ComparisonScore(local0, local1);
                    if (scores[localSub - 1] > cumulativeScore0[local0 - 1])
                    {
                        scores[localSub] += scores[localSub - 1];
                        trackback[localSub] = 0;
                    }
                    else
                    {
                        scores[localSub] += cumulativeScore0[local0 - 1];
                        trackback[localSub] = 1;
                    }
                }
                else
                    if (_pair.Index[column][0] < 0)
                {
                    // Query index -1 is a reference-only step. A gap symbol in the reference costs
                    // nothing; otherwise the step opens or continues a deletion, depending on the
                    // previous entry. Such steps never restart.
                    if (comparer.IsGap(_pair.PolyNuc1.Seq[local1]))
                        scores[localSub] = 0;
                    else if (_pair.Index[column - 1][0] < 0)
                    {
                        scores[localSub] = comparer.ContinueDeletionScore(local0, local1);
                    }
                    else
                        scores[localSub] = comparer.OpenDeletionScore(local0, local1);
                    scores[localSub] += scores[localSub - 1];
                    trackback[localSub] = 0;
                }
                else
                {
                    // Reference index -1 is a query-only step, opening or continuing an insertion.
                    if (_pair.Index[column - 1][1] < 0)
                    {
                        scores[localSub] = comparer.ContinueInsertionScore(local0, local1);
                    }
                    else
                        scores[localSub] = comparer.OpenInsertionScore(local0, local1);
                    scores[localSub] += scores[localSub - 1];
                    trackback[localSub] = 0;
                }
                // Stores the path's own index array rather than a copy, so the cut result shares
                // arrays with the input path.
                indices[localSub] = _pair.Index[column];
            }
            // Forward extension along the diagonal; these nodes only continue and never restart.
            for (int iIndex = 0; iIndex < lowerEnd; iIndex++)
            {
                int localSub = _pair.Index.Length + lowerStart + iIndex;
                int local0 = end[0] + iIndex + 1;
                int local1 = end[1] + iIndex + 1;
                scores[localSub] = scores[localSub - 1] + comparer.ComparisonScore(local0, local1);
                trackback[localSub] = 0;
                indices[localSub] = new int[] { local0, local1 };
            }
            int startIndex = nnodes - 1;
            // Each candidate end is the node's score plus the query total after that node's query
            // index.
            double TotalSumOnArrival = cumulativeScore0[_pair.PolyNuc0.Seq.Length - 1];
            double cumulative = scores[startIndex] + TotalSumOnArrival - cumulativeScore0[cumulativeIndex0];
            double valueAtMax = cumulative;
            // Scans backward, and strict > keeps the later node on ties; node 0 and reference-only
            // nodes are never picked by the scan.
            for (int iIndex = nnodes - 1; iIndex > 0; iIndex--)
            {
                int index0 = indices[iIndex][0];
                if (index0 >= 0)
                {
                    cumulative = TotalSumOnArrival - cumulativeScore0[index0] + scores[iIndex];
                    if (cumulative > valueAtMax)
                    {
                        startIndex = iIndex;
                        valueAtMax = cumulative;
                    }
                }
            }
            int backIndex = startIndex;
            // Walks back to the nearest restart node; node 0 has trackback 1, so the walk always
            // stops.
            for (; trackback[backIndex] == 0; backIndex--)
                ;
            // The pair is cut to the nodes from the restart to the chosen end, inclusive.
            _pair.Index = new int[startIndex - backIndex + 1][];
            _pair.Score = new double[startIndex - backIndex + 1];
            Array.Copy(indices, backIndex, _pair.Index, 0, startIndex - backIndex + 1);
            Array.Copy(scores, backIndex, _pair.Score, 0, startIndex - backIndex + 1);
            _pair.AlignmentScore = valueAtMax;
            return valueAtMax;
        }

        /// <summary>
        /// Fills all three layers for the current query and reference. It returns {query index,
        /// reference index} of the best end cell, or {-1,-1} if no cell beats leaving both
        /// sequences wholly unaligned. Both sequences must be non-empty and fit the allocated
        /// matrices.
        /// </summary>
        public int[] FillScoreMatrix(bool verbose = false)
        {
            dimQuery = comparer.GetQuery().Seq.Length;
            dimReference = comparer.GetReference().Seq.Length;
            int dim0m1 = dimQuery - 1;
            int dim1m1 = dimReference - 1;
            ////////////////////////////////////////////////////////////// 
            // Special cases for initialization of first row and col.
            // 
            int j = 0;
            int i = 0;
            scoreMatrix[0, 0, 0] = double.MinValue; // These cases cannot arise. 
            scoreMatrix[0, 0, 1] = comparer.ComparisonScore(0, 0);
            traceBackMatrix[0, 0, 1] = -1;
            scoreMatrix[0, 0, 2] = double.MinValue;
            ////////////////////////////////////
            // First row (only deletions). 
            for (j = 1; j < dimReference; j++)
            {
                scoreMatrix[0, j, 0] = double.MinValue; // These three cases cannot arise. 
                // A border cell starts an alignment in layer 1: the running total of the skipped
                // prefix plus the pair's comparison, with -1 ending any traceback here.
                scoreMatrix[0, j, 1] = cumulativeScore1[j - 1] + comparer.ComparisonScore(0, j);
                traceBackMatrix[0, j, 1] = -1;
                scoreMatrix[0, j, 2] = double.MinValue;
            }
            ///////////////////////////////////////////////////// 
            // First column (only insertions)
            for (i = 1; i < dimQuery; i++)
            {
                scoreMatrix[i, 0, 0] = double.MinValue;
                // Same start rule for the first column, using the query totals.
                scoreMatrix[i, 0, 1] = cumulativeScore0[i - 1] + comparer.ComparisonScore(i, 0);
                traceBackMatrix[i, 0, 1] = -1;
                scoreMatrix[i, 0, 2] = double.MinValue;
            }

            ///////////////////////////////////////////////////////////
            // Rest of matrix, subject to DP-recursion. 
            // 
            double upScore, innerDP, leftScore, decay, maxVal;
            for (i = 1; i < dimQuery; i++)
                for (j = 1; j < dimReference; j++)
                {
                    maxVal = double.MinValue;
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // Layer 0 extends a query-only run from the cell above: coming from layer
                        // 0 continues an insertion, and coming from layers 1 or 2 opens one.
                        // Strict > keeps the lowest layer on ties.
                        if (layer == 0)
                            upScore = scoreMatrix[i - 1, j, layer] + comparer.ContinueInsertionScore(i, j);
                        else
                            upScore = scoreMatrix[i - 1, j, layer] + comparer.OpenInsertionScore(i, j);
                        if (upScore > maxVal)
                        {
                            maxVal = upScore;
                            traceBackMatrix[i, j, 0] = layer;
                        }
                        scoreMatrix[i, j, 0] = maxVal;
                    }
                    maxVal = double.MinValue;
                    innerDP = 0;
                    innerDP = comparer.ComparisonScore(i, j);
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // Layer 1 adds this pair's comparison to the best of all three layers at
                        // the diagonal cell.
                        upScore = scoreMatrix[i - 1, j - 1, layer] + innerDP;
                        if (upScore > maxVal)
                        {
                            maxVal = upScore;
                            traceBackMatrix[i, j, 1] = layer;
                        }
                    }
                    // Alternative start: skip both prefixes at their running totals and begin the
                    // alignment at this pair.
                    decay = cumulativeScore0[i - 1] + cumulativeScore1[j - 1] + innerDP;
                    if (decay > maxVal)
                    {
                        maxVal = decay;
                        traceBackMatrix[i, j, 1] = -1;
                        // Setting the traceback matrix to -1 terminates the alignment. 
                    }
                    scoreMatrix[i, j, 1] = maxVal;
                    maxVal = double.MinValue;
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // Layer 2 mirrors layer 0 along the row: coming from layer 2 continues a
                        // deletion, and the other layers open one.
                        if (layer == 2)
                            leftScore = scoreMatrix[i, j - 1, layer] + comparer.ContinueDeletionScore(i, j);
                        else
                            leftScore = scoreMatrix[i, j - 1, layer] + comparer.OpenDeletionScore(i, j);
                        if (leftScore > maxVal)
                        {
                            maxVal = leftScore;
                            traceBackMatrix[i, j, 2] = layer;
                        }
                        scoreMatrix[i, j, 2] = maxVal;
                    }
                }
            ////////////////////////////////////////////////
            // Find the maximum over all rows and columns and complete the matrix
            // so that traceback can proceed. 
            // 
            int maxX = -1, maxY = -1;
            // Baseline is the empty alignment, with both whole sequences priced at their running
            // totals.
            decay = cumulativeScore0[dim0m1] + cumulativeScore1[dim1m1];
            double bestEndScore = decay;
            for (i = 0; i < dimQuery; i++)
                for (j = 0; j < dimReference; j++)
                {
                    // A layer-1 cell ends an alignment by adding the query and reference suffix
                    // totals after it, so every alignment ends on a compared pair. For example,
                    // query totals ending at -10, -4 at i, zero reference totals and a cell score
                    // of 5 give -10 - (-4) + 0 + 5 = -1.
                    decay = cumulativeScore0[dim0m1] - cumulativeScore0[i] + cumulativeScore1[dim1m1] - cumulativeScore1[j] + scoreMatrix[i, j, 1];
                    if (decay > bestEndScore)
                    {
                        bestEndScore = decay;
                        maxX = j;
                        maxY = i;
                    }
                }
            // TraceBack copies this best end value into its result.
            AlignmentScore = bestEndScore;
            if (verbose)
            {
                Utilities.WriteMatrixToDisk("ScoreMatrix.txt", scoreMatrix);
                Utilities.WriteMatrixToDisk("TracebackMatrix.txt", traceBackMatrix);
            }
            // Query index first, then reference index, as TraceBack expects.
            return new int[] { maxY, maxX };
        }

        /// <summary>
        /// Follows traceBackMatrix from a FillScoreMatrix end cell in layer 1 back to the cell
        /// whose layer-1 entry is -1. It returns the path from start to end as {query, reference}
        /// pairs, with -1 on the side that has no symbol, plus the layer score at each step. It
        /// must follow FillScoreMatrix on the same sequences.
        /// </summary>
        public PolynucleotidePair<T, U> TraceBack(int[] start)
        {
            PolynucleotidePair<T, U> ret = new PolynucleotidePair<T, U>(comparer.GetQuery(), comparer.GetReference());
            ret.AlignmentScore = this.AlignmentScore;
            // No qualifying end gives an empty path that still carries the alignment score.
            if (start[0] < 0 || start[1] < 0)
            {
                ret.Index = new int[0][];
                ret.Score = new double[0];
                return ret;
            }
            int i = start[0];
            int j = start[1];
            int backTrack = 1;
            Stack<int> queryIndexStack = new Stack<int>();
            Stack<int> referenceIndexStack = new Stack<int>();
            Stack<double> scoreStack = new Stack<double>();
            int nstack = 0;
            bool stopped = false;
            while (backTrack > -1)
            {
                // The next layer is read before moving because it belongs to the current cell; the
                // current layer decides the move.
                int newBackTrack = traceBackMatrix[i, j, backTrack];
                scoreStack.Push(scoreMatrix[i, j, backTrack]);
                nstack++;
                // Layer 0 steps up (query only, reference -1), layer 1 steps diagonally (both),
                // and layer 2 steps left (reference only, query -1).
                switch (backTrack)
                {
                    case -1:
                        queryIndexStack.Push(i);
                        referenceIndexStack.Push(j);
                        // If the traceback is -1 then this is the first cell of the alignment. 
                        i = 0;
                        j = 0;
                        break;
                    case 0:
                        queryIndexStack.Push(i);
                        referenceIndexStack.Push(-1);
                        i--;
                        break;
                    case 1:
                        if (!stopped)
                            stopped = true;
                        queryIndexStack.Push(i);
                        referenceIndexStack.Push(j);
                        i--;
                        // Interior cells have j of at least 1, and border cells end the loop
                        // through their -1 entry, so j-1 is not negative when looked up.
                        j = Math.Max(0, j - 1);
                        break;
                    case 2:
                        queryIndexStack.Push(-1);
                        referenceIndexStack.Push(j);
                        j--;
                        break;
                    default:
                        break;
                }
                backTrack = newBackTrack;
            }
            // The stacks hold the path end-first; popping them reverses it to start-first order.
            ret.Index = new int[nstack][];
            ret.Score = new double[nstack];
            for (int index = 0; index < nstack; index++)
            {
                ret.Index[index] = new int[] { queryIndexStack.Pop(), referenceIndexStack.Pop() };
                ret.Score[index] = scoreStack.Pop();
            }
            return ret;
        }
    }
}
