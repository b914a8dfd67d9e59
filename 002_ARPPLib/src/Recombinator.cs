/*
 * Scores candidate V(D)J rearrangements of a query sequence against aligned germline V, optional D
 * and optional J segments. For each segment combination, the per-triple ComputeLogLikelihood
 * overloads walk every V cut point, J start point and D start and end pair. From the alignment
 * Index arrays they derive trim lengths and inserted-base counts, then add the segment scores to
 * an insertion score, either a flat per-base charge or differences of a position-indexed NScores
 * array. Candidates that clear the keeper's current top score minus deltaScore are added to the
 * shared LogLikelihoods keeper. The ParsedARFactors drivers replace that keeper first, fan out
 * over every V, D and J entry present, and purge with deltaScore at the end; WriteLogLikelihoods
 * renders what remains as tab-separated text.
 */
using MMLib3;
using System;
using System.Linq;
using System.Text;
using TBKMath;

namespace ARPPLib
{
    /// <summary>
    /// Computes the ML and U parameters of the X and J genes according to maximizing probability at
    /// each site.
    /// </summary>
    public class Recombinator<T, U>
    {
        // Keeps all ML (and subML parameters within deltaScore of ML)
        private double deltaScore;
        /// <summary>
        /// Shared result store: every per-triple overload adds accepted candidates here, keyed by
        /// their log-likelihood. It is public and is reassigned by the ParsedARFactors drivers. A
        /// reference taken before such a call therefore still points at the old keeper and does not
        /// see the new results.
        /// </summary>
        public ScoreKeeper<RearrangementParameters> LogLikelihoods;
        /// <summary>
        /// deltaScore sets the width of the retained band below the best score. A candidate is
        /// offered to LogLikelihoods only when its log-likelihood is strictly greater than the
        /// keeper's current TopScore minus deltaScore. With 0, a candidate that merely ties the
        /// current top is rejected; a larger value lets more sub-optimal layouts in.
        /// </summary>
        public Recombinator(double deltaScore)
        {
            this.deltaScore = deltaScore;
            // A fresh keeper exists from construction, so the per-triple overloads can be called
            // directly without a driver call first. Their results then pile up across calls until
            // a driver replaces the keeper.
            this.LogLikelihoods = new ScoreKeeper<RearrangementParameters>();
        }

        /// <summary>
        /// Flat-charge variant: every inserted base between segments costs the same
        /// nNucleotideScore, so a run of n inserted bases contributes n * nNucleotideScore. The
        /// loops nest as V cut point, then J start, then D start, then D end. Each surviving layout
        /// overwrites fields of one working parameters object, and a new RearrangementParameters
        /// built from it is offered to LogLikelihoods. Nothing is cleared first, so results add
        /// onto whatever keeper is current.
        /// </summary>
        public void ComputeLogLikelihood(
            QueryGermlineGenePair<T, U> vPair,
            QueryGermlineGenePair<T, U> dPair,
            QueryGermlineGenePair<T, U> jPair,
            // Mean log-charge of nucleotide
            //   q = ln(1/(4(1-p_s)))
            // where p_s = probability of a single-nucleotide replacement
            //     or  = ln(10 - 9*(1 - p_s)^4) = computed in AlleleTree.Singles
            double nNucleotideScore)
        {
            // All later positions are measured from the V segment's CDR3 start. Without a V pair,
            // a Cys2Start feature or any aligned positions, no layout can be placed, so the method
            // returns before touching LogLikelihoods.
            if (vPair == null) return;
            if (!vPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start)) { return; }
            if (vPair.PolynucleotidePair.Index.Length == 0) { return; }

            // One working object per call, reused for every candidate layout. Fields set in an
            // outer loop stay in place while inner loops vary the rest. Each stored record
            // therefore carries the latest value of every field, including fields the branch that
            // produced it never assigns.
            var rearangementParameters = new RearrangementParameters
            {
                VGeneSegmentName = vPair.GermlineGene.Pn.Name
            };

            // Gene Segments
            if (dPair != null)
                rearangementParameters.DGeneSegmentName = dPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.DGeneSegmentName = "No D";

            if (jPair != null)
                rearangementParameters.JGeneSegmentName = jPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.JGeneSegmentName = "No J";

            // NDN lengths
            int cys2EndColumn = 0;
            // Cys2Start was already checked above, so the else branch only guards against the
            // dictionary changing. The stored value x stands for index x-2, which is why 2 is
            // added back.
            if (vPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start))
            {   // Coded feature = x  represents index x-2
                cys2EndColumn = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 2;
            }
            else return;

            // A Cys2Start below -1 makes cys2EndColumn less than 1, and the V loop would then
            // start at a negative column and index Index out of range. In that case the call ends
            // here and nothing is added.
            if (cys2EndColumn < 1)
                return;

            // This gives characteristic length for unmutated V segments based on CDR3-start codon (in J)
            int vCDR3Length;
            // If the CDR3 start falls inside the alignment, its query position is read directly.
            // Otherwise it is extrapolated from the last aligned entry, assuming one query base
            // per entry. For example, with 100 entries, a last query position of 97 and Cys2Start
            // 104: 104 + 97 - 99 + 2 = 104.
            if (vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] < vPair.PolynucleotidePair.Index.Length &&
                vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] > -1)
            {
                vCDR3Length = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start]][0] + 2;
            }
            else
            {
                vCDR3Length = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] +
                                vPair.PolynucleotidePair.Index.Last()[0] -
                                    (vPair.PolynucleotidePair.Index.Length - 1) + 2;
            }

            // Each vScoreii is a candidate last base kept from V. The scan starts at Cys2Start+1
            // (cys2EndColumn-1), so V is never cut before the CDR3 start codon. Score and
            // Index are indexed together and are assumed to have the same length.
            for (int vScoreii = cys2EndColumn - 1; vScoreii < vPair.PolynucleotidePair.Score.Length; vScoreii++)
            {
                // A column is a cut-point candidate only when both its query position and its
                // germline position are non-negative. Columns with a negative entry on either side
                // are passed over without touching RV or the score.
                if (vPair.PolynucleotidePair.Index[vScoreii][1] >= 0 && vPair.PolynucleotidePair.Index[vScoreii][0] >= 0)
                {
                    // The Score entry at the cut column is used whole as the V contribution, while
                    // J and D below use differences of two Score entries. Read together, Score is
                    // treated as a running total from the alignment start, so vScore covers V from
                    // its first column through the cut.
                    var vScore = vPair.PolynucleotidePair.Score[vScoreii];

                    // V Region Trimming
                    if (vPair.PolynucleotidePair.Features[GeneFeatures.Last] < vPair.PolynucleotidePair.Index.Length)
                    {
                        // RV is the number of germline bases between the cut point and the Last
                        // marker, that is, how much of V is trimmed.
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] -
                            vPair.PolynucleotidePair.Index[vScoreii][1];
                    }
                    else
                    {
                        // The Last marker lies past the last alignment entry, so its germline
                        // position is extrapolated one base per entry. For example, with 100
                        // entries, a last germline position of 95 and Last 102: 95 + 102 - 100 + 1
                        // = 98, and the cut point's germline position is subtracted from that.
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Index.Length - 1][1] +
                            vPair.PolynucleotidePair.Features[GeneFeatures.Last] -
                            vPair.PolynucleotidePair.Index.Length + 1 - vPair.PolynucleotidePair.Index[vScoreii][1];
                    }

                    // Index on query sequence
                    var vIndex = vPair.PolynucleotidePair.Index[vScoreii][0];

                    // Jump-off if VJ pair (no D)
                    if (jPair != null)
                    {
                        // This is the length of an unmutated J segment.
                        int jLength = jPair.PolynucleotidePair.Index.Length;

                        // If J carries a JInvStart feature inside its alignment, J start points are
                        // searched only before that marker, so J is never trimmed past it.
                        if (jPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.JInvStart) && jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart] < jLength)
                            jLength = jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart];

                        // jj starts at 1 because the J score subtracts Score[jj - 1], so the first
                        // alignment entry is never tried as a J start. Candidates run up to, but
                        // not including, jLength, which may have been shortened by JInvStart.
                        for (int jj = 1; jj < jLength; jj++)
                        {
                            // A J start must be a column with both a query and a germline
                            // position. Columns with either entry negative are skipped, just as
                            // for V cut points.
                            if (jPair.PolynucleotidePair.Index[jj][0] >= 0 && jPair.PolynucleotidePair.Index[jj][1] >= 0)
                            {   // jIndex exists
                                // J query positions are shifted by vCDR3Length so that they can be
                                // compared with vIndex directly. Example: a J entry at query
                                // position 5 with vCDR3Length 300 gives jIndex 305, and the J
                                // start is used only if this lies after the V cut.
                                int jIndex = jPair.PolynucleotidePair.Index[jj][0] + vCDR3Length;
                                // If F/WGxG is after vIndex
                                if (jIndex > vIndex)
                                {
                                    // J score from entry jj to the last J entry: the last running
                                    // total minus the total just before jj. Example: totals 2, 5,
                                    // 9, 12 and jj = 2 give 12 - 5 = 7. The last index comes from
                                    // the full Index length, not jLength, so J is scored to its
                                    // end even when JInvStart limited the start points.
                                    double jScore = jPair.PolynucleotidePair.Score[jPair.PolynucleotidePair.Index.Length - 1] - jPair.PolynucleotidePair.Score[jj - 1];
                                    // RJ is the germline position of the J start minus
                                    // PRegionLength. Example: a germline position of 4 with
                                    // PRegionLength 2 gives RJ 2. A start at germline position 1
                                    // gives -1, so RJ can be negative.
                                    rearangementParameters.RJ = jPair.PolynucleotidePair.Index[jj][1] - jPair.GermlineGene.PRegionLength;

                                    // If D exists, insert combination
                                    // of V-D-J here
                                    if (dPair != null)
                                    {
                                        // dScoreii starts at 1 so that Score[dScoreii - 1] stays
                                        // in range. It stops one before the last entry so that at
                                        // least one later entry remains to serve as dEndii.
                                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                                        {
                                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                                            {
                                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                                // nVDN counts query bases strictly between the V cut
                                                // and the D start. Example: vIndex 310 and
                                                // dStartIndex 314 give 3 bases, at positions 311 to
                                                // 313. If D starts at or before vIndex, the count is
                                                // negative and this D start is dropped for the
                                                // current V cut.
                                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;
                                                if (rearangementParameters.nVDN >= 0)
                                                {
                                                    // D ends are tried from the entry after the start up
                                                    // to the last entry, so each D piece spans at least
                                                    // two alignment entries.
                                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                                    {
                                                        // Gap columns are skipped as D ends. For each
                                                        // accepted end, dScore is the running total at the
                                                        // end minus the total just before the start, so it
                                                        // covers entries dScoreii through dEndii inclusive.
                                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                                        {
                                                            // Absolute position of next D
                                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                                            // RD1 is the germline position of the D start minus
                                                            // PRegionLength of the D germline gene. It depends
                                                            // only on dScoreii but is recomputed for every D
                                                            // end.
                                                            rearangementParameters.RD1 = dPair.PolynucleotidePair.Index[dScoreii][1] - dPair.GermlineGene.PRegionLength;
                                                            // If the Last marker of D lies inside the alignment,
                                                            // RD2 is read directly. Otherwise it is extrapolated
                                                            // one germline base per entry, in the same way as
                                                            // RV.
                                                            if (dPair.PolynucleotidePair.Index.Length > dPair.PolynucleotidePair.Features[GeneFeatures.Last] && dPair.PolynucleotidePair.Features[GeneFeatures.Last] > -1)
                                                            {
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] - dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            else
                                                            {
                                                                // Example of the extrapolated case: a D alignment of
                                                                // 12 entries, last germline position 10, Last 13 and
                                                                // D-end germline position 8 give 10 + (13 - 12 + 1)
                                                                // - 8 = 4.
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Index.Length - 1][1] +
                                                                    (dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dPair.PolynucleotidePair.Index.Length + 1) -
                                                                    dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            // nDJN counts bases strictly between the D end and
                                                            // the J start. A negative count means the D piece
                                                            // reaches the J start or runs past it, and the
                                                            // layout is dropped.
                                                            rearangementParameters.nDJN = jIndex - dEndIndex - 1;
                                                            if (rearangementParameters.nDJN >= 0)
                                                            {
                                                                // The total is the sum of the three segment scores
                                                                // plus one nNucleotideScore per inserted base on
                                                                // either side of D. Example: dScore 20, vScore 150,
                                                                // jScore 40, nVDN 3, nDJN 2 and nNucleotideScore
                                                                // -1.5 give 210 - 7.5 = 202.5.
                                                                double logLikelihood =
/*                                            dPair D3' score */      dScore +
/*                            vPair 3' score + vPair D end score */     vScore + jScore +
/*          -> nVDN length * (log charge of nucleotide))           +*/    (rearangementParameters.nDJN + rearangementParameters.nVDN) * nNucleotideScore;

                                                                // The bar is read from the keeper anew for each
                                                                // candidate, so which sub-optimal layouts get in
                                                                // depends on the order in which they are met. A
                                                                // layout accepted early can later sit more than
                                                                // deltaScore below a better one. The drivers call
                                                                // Purge with the same deltaScore once all
                                                                // combinations are in.
                                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                                {
                                                                    // The working object keeps changing as the loops
                                                                    // advance. What goes into the keeper is a new
                                                                    // RearrangementParameters constructed from it at
                                                                    // this moment.
                                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // If there is no D, insert V-J combination
                                    else
                                    {
                                        // Without D, all bases between the V cut and the J start
                                        // count as one insertion, stored in nDJN. nVDN is assigned
                                        // only on the D paths, so within a call that has no D, its
                                        // value in the sum is whatever the working object held
                                        // when it was constructed.
                                        rearangementParameters.nDJN = jIndex - vIndex - 1;
                                        if (rearangementParameters.nDJN >= 0)
                                        {
                                            // Example: vIndex 310 and jIndex 316 give nDJN 5
                                            // (bases 311 to 315). With nNucleotideScore -1.5,
                                            // those bases add -7.5 to vScore + jScore, plus the
                                            // nVDN term.
                                            double logLikelihood = vScore + jScore +
/*          -> nVDN length * (log charge of nucleotide))           +*/    (rearangementParameters.nDJN + rearangementParameters.nVDN) * nNucleotideScore;

                                            if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                            {
                                                LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No J Segment.
                    // If D, jump off at a V-D pair
                    else if (dPair != null)
                    {
                        // With no J, D layouts are still enumerated from the same start and end
                        // bounds as above. The D-J insertion, however, runs from the D end to the
                        // end of the query rather than to a J start.
                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                        {
                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                            {
                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;

                                if (rearangementParameters.nVDN >= 0)
                                {
                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                    {
                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                        {
                                            // Absolute position of next D
                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                            // On this path, RD1 and RD2 are computed from
                                            // alignment column numbers (dScoreii, dEndii and the
                                            // Last feature) rather than from germline positions
                                            // read out of Index as on the V-D-J path. Example:
                                            // dScoreii 3 and PRegionLength 2 give RD1 = 3 - 1 = 2;
                                            // Last 15 and dEndii 12 give RD2 3.
                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                            // R1 is nibbled
                                            rearangementParameters.RD1 = dScoreii - (dPair.GermlineGene.PRegionLength - 1);

                                            // R2 is nibbled according to current index
                                            rearangementParameters.RD2 = dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dEndii;

                                            // Counts query bases after the D end up to the last
                                            // index of the V pair's query sequence. Example: query
                                            // length 360 and dEndIndex 340 give 19 (bases 341 to
                                            // 359). A D end on the last base gives 0, and anything
                                            // beyond it gives a negative count that drops the
                                            // layout.
                                            rearangementParameters.nDJN = vPair.Query.Seq.Length - 1 - dEndIndex;
                                            if (rearangementParameters.nDJN >= 0)
                                            {
                                                // No J term here. The total is the D piece score,
                                                // the V score and the flat per-base charge for both
                                                // insertion runs.
                                                double logLikelihood =
                                    dScore /* dPair 3' to end of query score */ + vScore +
/*          -> nVDN length * (log charge of nucleotide))           +*/    (rearangementParameters.nDJN + rearangementParameters.nVDN) * nNucleotideScore;

                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                {
                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // If neither J nor D exist, jump off at a V gene
                    else
                    {
                        // With only V, nothing is enumerated beyond the cut point. The total is
                        // vScore plus the flat charge for nDJN and nVDN, and neither count is
                        // assigned on this path. One candidate per usable V column is offered.
                        double logLikelihood =
                        vScore +
/*          -> nVDN length * (log charge of nucleotide))           +*/    (rearangementParameters.nDJN + rearangementParameters.nVDN) * nNucleotideScore;

                        if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                        {
                            LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                        }
                    }
                }
            }
        }

        #region Probabilities rather than log-likelihoods
        /// <summary>
        /// Computes the ML and U parameters of the X and J genes according to maximizing probability at
        /// each site.
        /// </summary>
        public void ComputeLogLikelihood(
            ParsedARFactors<T, U> parf,
            // Mean log-charge of nucleotide
            //   q = ln(1/(4(1-p_s)))
            // where p_s = probability of a single-nucleotide replacement
            //     or  = ln(10 - 9*(1 - p_s)^4) = computed in AlleleTree.Singles
            double nNucleotideScore)
        {
            // Re-initialize the log-likelihood scorekeeper
            LogLikelihoods = new ScoreKeeper<RearrangementParameters>();

            // Compute the log-likelihood according to each alleles NDN insertions and VD lengths.
            for (int vv = 0; vv < parf.VScores.Count; vv++)
            {
                // For each V entry, the D and J lists are used only when they are non-null and
                // non-empty; a missing list becomes a single null argument. V-only, V-D, V-J and
                // V-D-J calls thus all go through the same per-triple overload. Example: 2 V, 3 D
                // and 0 J entries give 6 calls, each with jPair null. VScores itself is not
                // null-checked.
                if (parf.DScores != null && parf.DScores.Count > 0)
                {
                    for (int dd = 0; dd < parf.DScores.Count; dd++)
                    {
                        if (parf.JScores != null && parf.JScores.Count > 0)
                        {
                            for (int jj = 0; jj < parf.JScores.Count; jj++)
                            {   // GermlineGenePair 3' Score
                                // Only the Item of each list entry is passed on. Any score carried
                                // by the list entry itself is not read by this driver.
                                ComputeLogLikelihood(
                                    parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                    parf.DScores[dd].Item,    // F/WGxG
                                    parf.JScores[jj].Item,
                                    nNucleotideScore);
                            }
                        }
                        else
                        {   // GermlineGenePair 3' Score
                            ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                parf.DScores[dd].Item,    // GermlineGenePair 3' Score
                                null,
                                nNucleotideScore);
                        }
                    }
                }
                else if (parf.JScores != null && parf.JScores.Count > 0)
                {
                    for (int jj = 0; jj < parf.JScores.Count; jj++)
                    {   // GermlineGenePair 3' Score
                        ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                null,    // F/WGxG
                                parf.JScores[jj].Item,
                                nNucleotideScore);
                    }
                }
                else
                {   // GermlineGenePair 3' Score
                    ComputeLogLikelihood(
                            parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                            null,    // GermlineGenePair 3' Score
                            null,
                            nNucleotideScore);
                }
            }
            // Purge runs once, after every combination has been offered, with the same deltaScore
            // used as the per-candidate bar. An empty VScores list leaves the freshly created
            // keeper to be purged.
            LogLikelihoods.Purge(deltaScore);
        }

        /// <summary>
        /// Computes the ML and U parameters of the X and J genes according to maximizing probability at
        /// each site.
        /// </summary>
        public void ComputeLogLikelihood(
            QueryGermlineGenePair<double[], U> vPair,
            QueryGermlineGenePair<double[], U> dPair,
            QueryGermlineGenePair<double[], U> jPair,
            // Probability of replacement in NDN region
            double[] NScores,
            Polynucleotide<double[]> query)
        {
            // Position-specific variant: NScores is indexed by query position, and the score of an
            // inserted run is the difference of two of its entries, so NScores is used as a
            // running total along the query. Besides the counts, this overload records the
            // inserted bases (VDN, DJN, taken from query) and their per-base increments
            // (VDNScores, DJNScores). V cut points, trims and offsets are derived the same way as
            // in the flat-charge overload.
            if (vPair == null) return;

            var rearangementParameters = new RearrangementParameters
            {
                VGeneSegmentName = vPair.GermlineGene.Pn.Name
            };

            // Gene Segments
            if (dPair != null)
                rearangementParameters.DGeneSegmentName = dPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.DGeneSegmentName = "No D";

            if (jPair != null)
                rearangementParameters.JGeneSegmentName = jPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.JGeneSegmentName = "No J";

            // Unlike the flat-charge overload, this one returns only after the segment names have
            // been set. It does not check for an empty Index.
            if (!vPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start)) { return; }

            // NDN lengths
            // Coded feature = x  represents index x-2
            int cys2EndColumn = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 2;
            // A Cys2Start below -1 would start the V loop at a negative column, so the call ends
            // here with the names set but nothing added.
            if (cys2EndColumn < 1)
                return;

            // This gives characteristic length for unmutated V segments based on CDR3-start codon (in J)
            int vCDR3Length;
            if (vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] < vPair.PolynucleotidePair.Index.Length &&
                vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] > -1)
            {
                vCDR3Length = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start]][0] + 2;
            }
            else
            {
                vCDR3Length = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] +
                                vPair.PolynucleotidePair.Index.Last()[0] -
                                    (vPair.PolynucleotidePair.Index.Length - 1) + 2;
            }

            for (int vScoreii = cys2EndColumn - 1; vScoreii < vPair.PolynucleotidePair.Score.Length; vScoreii++)
            {
                if (vPair.PolynucleotidePair.Index[vScoreii][1] >= 0 && vPair.PolynucleotidePair.Index[vScoreii][0] >= 0)
                {
                    var vScore = vPair.PolynucleotidePair.Score[vScoreii];

                    // V Region Trimming
                    if (vPair.PolynucleotidePair.Features[GeneFeatures.Last] < vPair.PolynucleotidePair.Index.Length)
                    {
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] -
                            vPair.PolynucleotidePair.Index[vScoreii][1];
                    }
                    else
                    {
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Index.Length - 1][1] +
                            vPair.PolynucleotidePair.Features[GeneFeatures.Last] -
                            vPair.PolynucleotidePair.Index.Length + 1 - vPair.PolynucleotidePair.Index[vScoreii][1];
                    }

                    // Index on query sequence
                    var vIndex = vPair.PolynucleotidePair.Index[vScoreii][0];

                    // Jump-off if VJ pair (no D)
                    if (jPair != null)
                    {
                        // This is the length of an unmutated J segment.
                        int jLength = jPair.PolynucleotidePair.Index.Length;

                        if (jPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.JInvStart) && jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart] < jLength)
                            jLength = jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart];

                        for (int jj = 1; jj < jLength; jj++)
                        {
                            if (jPair.PolynucleotidePair.Index[jj][0] >= 0 && jPair.PolynucleotidePair.Index[jj][1] >= 0)
                            {   // jIndex exists
                                int jIndex = jPair.PolynucleotidePair.Index[jj][0] + vCDR3Length;

                                // If F/WGxG is after vIndex
                                if (jIndex > vIndex)
                                {
                                    double jScore = jPair.PolynucleotidePair.Score[jPair.PolynucleotidePair.Index.Length - 1] - jPair.PolynucleotidePair.Score[jj - 1];
                                    rearangementParameters.RJ = jPair.PolynucleotidePair.Index[jj][1] - jPair.GermlineGene.PRegionLength;

                                    // If D exists, insert combination
                                    // of V-D-J here
                                    if (dPair != null)
                                    {
                                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                                        {
                                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                                            {
                                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;
                                                if (rearangementParameters.nVDN >= 0)
                                                {
                                                    // Insertion score for the V-D run: NScores at the
                                                    // last inserted base minus NScores at the V cut.
                                                    // Example: vIndex 310 and dStartIndex 314 give
                                                    // NScores[313] - NScores[310], covering bases 311 to
                                                    // 313. With nVDN 0, both indices are vIndex and the
                                                    // score is 0.
                                                    double vdnLogScore = NScores[dStartIndex - 1] - NScores[vIndex];
                                                    rearangementParameters.VDNScores = new double[rearangementParameters.nVDN];
                                                    for (int ii = 0; ii < rearangementParameters.nVDN; ii++)
                                                    {
                                                        // Each entry is NScores[p] - NScores[p - 1] for p
                                                        // from vIndex + 1 onward, and the entries add up to
                                                        // vdnLogScore. Example: running totals 10.0, 10.4,
                                                        // 11.1, 11.3 at positions 310 to 313 give 0.4, 0.7,
                                                        // 0.2, which sum to 1.3.
                                                        rearangementParameters.VDNScores[ii] = NScores[vIndex + ii + 1] - NScores[vIndex + ii];
                                                    }
                                                    // The inserted bases are requested from vIndex + 1
                                                    // to dStartIndex - 1, for example 311 to 313 in the
                                                    // case above. With nVDN 0, the second argument is
                                                    // one less than the first.
                                                    rearangementParameters.VDN = query.Subsequence(vIndex + 1, dStartIndex - 1);

                                                    // VDN, VDNScores and vdnLogScore depend only on the
                                                    // V cut and the D start. They are set once here and
                                                    // shared by every D end tried below.
                                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                                    {
                                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                                        {
                                                            // Absolute position of next D
                                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                                            rearangementParameters.RD1 = dPair.PolynucleotidePair.Index[dScoreii][1] - dPair.GermlineGene.PRegionLength;
                                                            if (dPair.PolynucleotidePair.Index.Length > dPair.PolynucleotidePair.Features[GeneFeatures.Last])
                                                            {
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] - dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            else
                                                            {
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Index.Length - 1][1] +
                                                                    (dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dPair.PolynucleotidePair.Index.Length + 1) -
                                                                    dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            rearangementParameters.nDJN = jIndex - dEndIndex - 1;
                                                            if (rearangementParameters.nDJN >= 0)
                                                            {
                                                                // D-J run score on the same running-total basis:
                                                                // NScores at the base before the J start minus
                                                                // NScores at the D end. Example: dEndIndex 330 and
                                                                // jIndex 334 give NScores[333] - NScores[330] for
                                                                // bases 331 to 333.
                                                                double djnLogScore = NScores[jIndex - 1] - NScores[dEndIndex];
                                                                rearangementParameters.DJNScores = new double[rearangementParameters.nDJN];
                                                                for (int ii = 0; ii < rearangementParameters.nDJN; ii++)
                                                                {
                                                                    // One increment per D-J inserted base, starting at
                                                                    // dEndIndex + 1. These increments sum to
                                                                    // djnLogScore, as for the V-D run.
                                                                    rearangementParameters.DJNScores[ii] = NScores[dEndIndex + ii + 1] - NScores[dEndIndex + ii];

                                                                }
                                                                // The bases between the D end and the J start,
                                                                // requested from dEndIndex + 1 to jIndex - 1. With
                                                                // nDJN 0, the second argument is one less than the
                                                                // first.
                                                                rearangementParameters.DJN = query.Subsequence(dEndIndex + 1, jIndex - 1);
                                                                // No flat charge here: the two insertion runs are
                                                                // scored by their NScores differences. Example:
                                                                // dScore 20, vScore 150, jScore 40, vdnLogScore -3.2
                                                                // and djnLogScore -2.1 give 210 - 5.3 = 204.7.
                                                                double logLikelihood =
                                            /*                  dPair D3' score */      dScore +
                                            /*  vPair 3' score + vPair D end score */     vScore + jScore +
                                            /*                        nVDN scores */ vdnLogScore + djnLogScore;

                                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                                {
                                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // If there is no D, compute V-J combination
                                    else
                                    {
                                        // Without D, the whole run between the V cut and the J
                                        // start is treated as the D-J insertion. nVDN and VDN are
                                        // then set to zero and to an empty array, so the stored
                                        // record shows no V-D insertion.
                                        rearangementParameters.nDJN = jIndex - vIndex - 1;
                                        if (rearangementParameters.nDJN >= 0)
                                        {
                                            double djnLogScore = NScores[jIndex - 1] - NScores[vIndex];
                                            rearangementParameters.DJN = query.Subsequence(vIndex + 1, jIndex - 1);

                                            rearangementParameters.DJNScores = new double[rearangementParameters.nDJN];
                                            for (int ii = 0; ii < rearangementParameters.nDJN; ii++)
                                            {
                                                rearangementParameters.DJNScores[ii] = NScores[vIndex + ii + 1] - NScores[vIndex + ii];
                                            }

                                            rearangementParameters.nVDN = 0;
                                            rearangementParameters.VDN = new double[0][];
                                            // The insertion cost on this path is djnLogScore
                                            // alone, the NScores difference from vIndex to jIndex
                                            // - 1.
                                            double logLikelihood = vScore + jScore + djnLogScore;

                                            if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                            {
                                                LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No J Segment.
                    // If D, jump off at a V-D pair
                    else if (dPair != null)
                    {
                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                        {
                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                            {
                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;

                                if (rearangementParameters.nVDN >= 0)
                                {
                                    // The V-D run is scored and its bases taken exactly as on the
                                    // V-D-J path. This happens once per D start, ahead of the
                                    // D-end loop.
                                    double vdnLogScore = NScores[dStartIndex - 1] - NScores[vIndex];
                                    rearangementParameters.VDN = query.Subsequence(vIndex + 1, dStartIndex - 1);

                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                    {
                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                        {
                                            // Absolute position of next D
                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                            // R1 is nibbled
                                            rearangementParameters.RD1 = dScoreii - (dPair.GermlineGene.PRegionLength - 1);

                                            // R2 is nibbled according to current index
                                            rearangementParameters.RD2 = dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dEndii;

                                            // nDJN counts bases up to the end of the V pair's
                                            // query sequence, while djnLogScore and DJN run to
                                            // NScores.Length - 1. The two describe the same
                                            // stretch only when NScores has one entry per query
                                            // base.
                                            rearangementParameters.nDJN = vPair.Query.Seq.Length - 1 - dEndIndex;
                                            if (rearangementParameters.nDJN >= 0)
                                            {
                                                double djnLogScore = NScores[NScores.Length - 1] - NScores[dEndIndex];
                                                rearangementParameters.DJN = query.Subsequence(dEndIndex + 1, NScores.Length - 1);
                                                // The total is the D piece score, the V score and
                                                // both insertion-run scores, with no J term.
                                                double logLikelihood =
                                            /* dPair 3' to end of query score */ dScore + vScore +
                                            /*                          djnScore */ vdnLogScore + djnLogScore;

                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                {
                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // If neither J nor D exist, jump off at a V gene
                    else
                    {
                        // With only V, every base after the cut is scored as insertion: NScores at
                        // the last position minus NScores at vIndex. Example: NScores of length
                        // 360 and vIndex 330 cover bases 331 to 359.
                        double logLikelihood =
                        vScore + NScores[NScores.Length - 1] - NScores[vIndex];
                        // The whole tail after the cut is stored as VDN, and DJN is set to an
                        // empty array, so the tail is kept as a single V-side insertion.
                        rearangementParameters.VDN = query.Subsequence(vIndex + 1, NScores.Length - 1);
                        rearangementParameters.DJN = new double[0][];

                        if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                        {
                            LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes the ML and U parameters of the X and J genes according to maximizing probability at
        /// each site.
        /// </summary>
        public void ComputeLogLikelihood(
            QueryGermlineGenePair<T, U> vPair,
            QueryGermlineGenePair<T, U> dPair,
            QueryGermlineGenePair<T, U> jPair,
            // Probability of replacement in NDN region
            double[] NScores,
            Polynucleotide<double[]> query)
        {
            // Same computation as the double[] overload above, for pairs typed with the class
            // parameter T. Inside the generic class, a QueryGermlineGenePair<double[], U> argument
            // does not convert to QueryGermlineGenePair<T, U>, so the static type of the pairs
            // passed decides which of the two runs.
            if (vPair == null) return;

            var rearangementParameters = new RearrangementParameters
            {
                VGeneSegmentName = vPair.GermlineGene.Pn.Name
            };

            // Gene Segments
            if (dPair != null)
                rearangementParameters.DGeneSegmentName = dPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.DGeneSegmentName = "No D";

            if (jPair != null)
                rearangementParameters.JGeneSegmentName = jPair.GermlineGene.Pn.Name;
            else
                rearangementParameters.JGeneSegmentName = "No J";

            if (!vPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.Cys2Start)) { return; }

            // NDN lengths
            // Coded feature = x  represents index x-2
            int cys2EndColumn = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] + 2;
            // Same guard as in the other overloads: a Cys2Start below -1 would make the V loop
            // begin at a negative column.
            if (cys2EndColumn < 1)
                return;

            // This gives characteristic length for unmutated V segments based on CDR3-start codon (in J)
            int vCDR3Length;
            if (vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] < vPair.PolynucleotidePair.Index.Length &&
                vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] > -1)
            {
                vCDR3Length = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start]][0] + 2;
            }
            else
            {
                vCDR3Length = vPair.PolynucleotidePair.Features[GeneFeatures.Cys2Start] +
                                vPair.PolynucleotidePair.Index.Last()[0] -
                                    (vPair.PolynucleotidePair.Index.Length - 1) + 2;
            }

            for (int vScoreii = cys2EndColumn - 1; vScoreii < vPair.PolynucleotidePair.Score.Length; vScoreii++)
            {
                if (vPair.PolynucleotidePair.Index[vScoreii][1] >= 0 && vPair.PolynucleotidePair.Index[vScoreii][0] >= 0)
                {
                    var vScore = vPair.PolynucleotidePair.Score[vScoreii];

                    // V Region Trimming
                    if (vPair.PolynucleotidePair.Features[GeneFeatures.Last] < vPair.PolynucleotidePair.Index.Length)
                    {
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] -
                            vPair.PolynucleotidePair.Index[vScoreii][1];
                    }
                    else
                    {
                        rearangementParameters.RV = vPair.PolynucleotidePair.Index[vPair.PolynucleotidePair.Index.Length - 1][1] +
                            vPair.PolynucleotidePair.Features[GeneFeatures.Last] -
                            vPair.PolynucleotidePair.Index.Length + 1 - vPair.PolynucleotidePair.Index[vScoreii][1];
                    }

                    // Index on query sequence
                    var vIndex = vPair.PolynucleotidePair.Index[vScoreii][0];

                    // Jump-off if VJ pair (no D)
                    if (jPair != null)
                    {
                        // This is the length of an unmutated J segment.
                        int jLength = jPair.PolynucleotidePair.Index.Length;

                        if (jPair.PolynucleotidePair.Features.ContainsKey(GeneFeatures.JInvStart) && jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart] < jLength)
                            jLength = jPair.PolynucleotidePair.Features[GeneFeatures.JInvStart];

                        for (int jj = 1; jj < jLength; jj++)
                        {
                            if (jPair.PolynucleotidePair.Index[jj][0] >= 0 && jPair.PolynucleotidePair.Index[jj][1] >= 0)
                            {   // jIndex exists
                                // The J query position is shifted by vCDR3Length onto the V query
                                // coordinate. The check below then requires the J start to lie
                                // strictly after the V cut.
                                int jIndex = jPair.PolynucleotidePair.Index[jj][0] + vCDR3Length;

                                // If F/WGxG is after vIndex
                                if (jIndex > vIndex)
                                {
                                    double jScore = jPair.PolynucleotidePair.Score[jPair.PolynucleotidePair.Index.Length - 1] - jPair.PolynucleotidePair.Score[jj - 1];
                                    rearangementParameters.RJ = jPair.PolynucleotidePair.Index[jj][1] - jPair.GermlineGene.PRegionLength;

                                    // If D exists, insert combination
                                    // of V-D-J here
                                    if (dPair != null)
                                    {
                                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                                        {
                                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                                            {
                                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;
                                                if (rearangementParameters.nVDN >= 0)
                                                {
                                                    // The V-D run score is the difference of NScores at
                                                    // the last inserted base and at the V cut. For
                                                    // example, an adjacent D start (nVDN 0) scores 0 and
                                                    // leaves VDNScores empty.
                                                    double vdnLogScore = NScores[dStartIndex - 1] - NScores[vIndex];
                                                    rearangementParameters.VDNScores = new double[rearangementParameters.nVDN];
                                                    for (int ii = 0; ii < rearangementParameters.nVDN; ii++)
                                                    {
                                                        rearangementParameters.VDNScores[ii] = NScores[vIndex + ii + 1] - NScores[vIndex + ii];
                                                    }
                                                    rearangementParameters.VDN = query.Subsequence(vIndex + 1, dStartIndex - 1);

                                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                                    {
                                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                                        {
                                                            // Absolute position of next D
                                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                                            rearangementParameters.RD1 = dPair.PolynucleotidePair.Index[dScoreii][1] - dPair.GermlineGene.PRegionLength;
                                                            if (dPair.PolynucleotidePair.Index.Length > dPair.PolynucleotidePair.Features[GeneFeatures.Last])
                                                            {
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Features[GeneFeatures.Last]][1] - dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            else
                                                            {
                                                                rearangementParameters.RD2 = dPair.PolynucleotidePair.Index[dPair.PolynucleotidePair.Index.Length - 1][1] +
                                                                    (dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dPair.PolynucleotidePair.Index.Length + 1) -
                                                                    dPair.PolynucleotidePair.Index[dEndii][1];
                                                            }
                                                            rearangementParameters.nDJN = jIndex - dEndIndex - 1;
                                                            if (rearangementParameters.nDJN >= 0)
                                                            {
                                                                // D-J run score: the running total at jIndex - 1
                                                                // minus the total at dEndIndex. The increments
                                                                // computed next add up to this value, one per base
                                                                // between the D end and the J start.
                                                                double djnLogScore = NScores[jIndex - 1] - NScores[dEndIndex];
                                                                rearangementParameters.DJNScores = new double[rearangementParameters.nDJN];
                                                                for (int ii = 0; ii < rearangementParameters.nDJN; ii++)
                                                                {
                                                                    rearangementParameters.DJNScores[ii] = NScores[dEndIndex + ii + 1] - NScores[dEndIndex + ii];

                                                                }
                                                                // The bases between the D end and the J start are
                                                                // stored in DJN, from dEndIndex + 1 to jIndex - 1.
                                                                rearangementParameters.DJN = query.Subsequence(dEndIndex + 1, jIndex - 1);
                                                                double logLikelihood =
                                            /*                  dPair D3' score */      dScore +
                                            /*  vPair 3' score + vPair D end score */     vScore + jScore +
                                            /*                        nVDN scores */ vdnLogScore + djnLogScore;

                                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                                {
                                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // If there is no D, compute V-J combination
                                    else
                                    {
                                        // Without D, the gap from the V cut to the J start is one
                                        // insertion counted in nDJN. A J start directly after the
                                        // cut (jIndex = vIndex + 1) gives 0 bases and a zero
                                        // score.
                                        rearangementParameters.nDJN = jIndex - vIndex - 1;
                                        if (rearangementParameters.nDJN >= 0)
                                        {
                                            double djnLogScore = NScores[jIndex - 1] - NScores[vIndex];
                                            rearangementParameters.DJN = query.Subsequence(vIndex + 1, jIndex - 1);

                                            rearangementParameters.DJNScores = new double[rearangementParameters.nDJN];
                                            for (int ii = 0; ii < rearangementParameters.nDJN; ii++)
                                            {
                                                rearangementParameters.DJNScores[ii] = NScores[vIndex + ii + 1] - NScores[vIndex + ii];
                                            }

                                            rearangementParameters.nVDN = 0;
                                            rearangementParameters.VDN = new double[0][];
                                            // The total is vScore plus jScore plus the NScores
                                            // difference over the single V-J run.
                                            double logLikelihood = vScore + jScore + djnLogScore;

                                            if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                            {
                                                LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // No J Segment.
                    // If D, jump off at a V-D pair
                    else if (dPair != null)
                    {
                        for (int dScoreii = 1; dScoreii < dPair.PolynucleotidePair.Index.Length - 1; dScoreii++)
                        {
                            if (dPair.PolynucleotidePair.Index[dScoreii][0] >= 0 && dPair.PolynucleotidePair.Index[dScoreii][1] >= 0)
                            {
                                int dStartIndex = dPair.PolynucleotidePair.Index[dScoreii][0] + vCDR3Length;

                                rearangementParameters.nVDN = dStartIndex - vIndex - 1;

                                if (rearangementParameters.nVDN >= 0)
                                {
                                    double vdnLogScore = NScores[dStartIndex - 1] - NScores[vIndex];
                                    rearangementParameters.VDN = query.Subsequence(vIndex + 1, dStartIndex - 1);

                                    for (int dEndii = Math.Max(dScoreii + 1, 0); dEndii < dPair.PolynucleotidePair.Index.Length; dEndii++)
                                    {
                                        if (dPair.PolynucleotidePair.Index[dEndii][0] >= 0 && dPair.PolynucleotidePair.Index[dEndii][1] >= 0)
                                        {
                                            // Absolute position of next D
                                            double dScore = dPair.PolynucleotidePair.Score[dEndii] - dPair.PolynucleotidePair.Score[dScoreii - 1];
                                            int dEndIndex = dPair.PolynucleotidePair.Index[dEndii][0] + vCDR3Length;

                                            // R1 is nibbled
                                            rearangementParameters.RD1 = dScoreii - (dPair.GermlineGene.PRegionLength - 1);

                                            // R2 is nibbled according to current index
                                            rearangementParameters.RD2 = dPair.PolynucleotidePair.Features[GeneFeatures.Last] - dEndii;

                                            // The count runs to the end of the V pair's query
                                            // sequence, and the score runs to the last NScores
                                            // entry. Example: query length 360 and dEndIndex 340
                                            // give 19 bases, scored as NScores[359] -
                                            // NScores[340].
                                            rearangementParameters.nDJN = vPair.Query.Seq.Length - 1 - dEndIndex;
                                            if (rearangementParameters.nDJN >= 0)
                                            {
                                                double djnLogScore = NScores[NScores.Length - 1] - NScores[dEndIndex];
                                                rearangementParameters.DJN = query.Subsequence(dEndIndex + 1, NScores.Length - 1);
                                                double logLikelihood =
                                            /* dPair 3' to end of query score */ dScore + vScore +
                                            /*                          djnScore */ vdnLogScore + djnLogScore;

                                                if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                                                {
                                                    LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // If neither J nor D exist, jump off at a V gene
                    else
                    {
                        // With only V, the total is vScore plus the NScores difference from the
                        // cut to the last query position; one candidate per usable V column is
                        // offered.
                        double logLikelihood =
                        vScore + NScores[NScores.Length - 1] - NScores[vIndex];
                        rearangementParameters.VDN = query.Subsequence(vIndex + 1, NScores.Length - 1);
                        rearangementParameters.DJN = new double[0][];

                        if (logLikelihood > LogLikelihoods.TopScore - deltaScore)
                        {
                            LogLikelihoods.Add(new RearrangementParameters(rearangementParameters), logLikelihood);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Driver for pairs typed with double[]: it replaces the keeper, fans out over V, D and J
        /// entries as the flat-charge driver does, and passes NScores and query unchanged to every
        /// call. It then purges with deltaScore.
        /// </summary>
        public void ComputeLogLikelihood(
            ParsedARFactors<double[], U> parf,
            // Probability of replacement in NDN region
            double[] NScores,
            Polynucleotide<double[]> query)
        {
            // Re-initialize the log-likelihood scorekeeper
            LogLikelihoods = new ScoreKeeper<RearrangementParameters>();

            // Compute the log-likelihood according to each alleles NDN insertions and VD lengths.
            for (int vv = 0; vv < parf.VScores.Count; vv++)
            {
                if (parf.DScores != null && parf.DScores.Count > 0)
                {
                    for (int dd = 0; dd < parf.DScores.Count; dd++)
                    {
                        if (parf.JScores != null && parf.JScores.Count > 0)
                        {
                            for (int jj = 0; jj < parf.JScores.Count; jj++)
                            {   // GermlineGenePair 3' Score
                                // The same NScores array and query are shared by every call.
                                // Candidates from all V, D and J combinations compete in one
                                // keeper under one deltaScore band.
                                ComputeLogLikelihood(
                                    parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                    parf.DScores[dd].Item,    // F/WGxG
                                    parf.JScores[jj].Item,
                                    NScores, query);
                            }
                        }
                        else
                        {   // GermlineGenePair 3' Score
                            ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                parf.DScores[dd].Item,    // GermlineGenePair 3' Score
                                null,
                                NScores, query);
                        }
                    }
                }
                else if (parf.JScores != null && parf.JScores.Count > 0)
                {
                    for (int jj = 0; jj < parf.JScores.Count; jj++)
                    {   // GermlineGenePair 3' Score
                        ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                null,    // GermlineGenePair 3' Score
                                parf.JScores[jj].Item,
                                NScores, query);
                    }
                }
                else
                {   // GermlineGenePair 3' Score
                    ComputeLogLikelihood(
                            parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                            null,    // GermlineGenePair 3' Score
                            null,
                            NScores, query);
                }
            }
            // A single Purge after all combinations, using the same deltaScore as the
            // per-candidate bar.
            LogLikelihoods.Purge(deltaScore);
        }
        #endregion

        #region Indiscriminate
        // No discrimination between probability and log-likelihood profile of parametters
        public void ComputeLogLikelihood(
            ParsedARFactors<T, U> parf,
            // Probability of replacement in NDN region
            double[] NScores,
            Polynucleotide<double[]> query)
        {
            // Re-initialize the log-likelihood scorekeeper
            LogLikelihoods = new ScoreKeeper<RearrangementParameters>();

            // Compute the log-likelihood according to each alleles NDN insertions and VD lengths.
            for (int vv = 0; vv < parf.VScores.Count; vv++)
            {
                // Same fan-out as the other drivers, but over ParsedARFactors<T, U>. Because
                // NScores and query are the last arguments, the calls go to a position-specific
                // overload rather than the flat-charge one, whose last parameter is a double. A
                // missing D or J list again becomes a null argument.
                if (parf.DScores != null && parf.DScores.Count > 0)
                {
                    for (int dd = 0; dd < parf.DScores.Count; dd++)
                    {
                        if (parf.JScores != null && parf.JScores.Count > 0)
                        {
                            for (int jj = 0; jj < parf.JScores.Count; jj++)
                            {   // GermlineGenePair 3' Score
                                ComputeLogLikelihood(
                                    parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                    parf.DScores[dd].Item,    // F/WGxG
                                    parf.JScores[jj].Item,
                                    NScores, query);
                            }
                        }
                        else
                        {   // GermlineGenePair 3' Score
                            // With D entries but no J entries, every D is tried against each V
                            // with jPair null. This leads to the D-to-end-of-query path.
                            ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                parf.DScores[dd].Item,    // GermlineGenePair 3' Score
                                null,
                                NScores, query);
                        }
                    }
                }
                else if (parf.JScores != null && parf.JScores.Count > 0)
                {
                    for (int jj = 0; jj < parf.JScores.Count; jj++)
                    {   // GermlineGenePair 3' Score
                        ComputeLogLikelihood(
                                parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                                null,    // GermlineGenePair 3' Score
                                parf.JScores[jj].Item,
                                NScores, query);
                    }
                }
                else
                {   // GermlineGenePair 3' Score
                    ComputeLogLikelihood(
                            parf.VScores[vv].Item,    // GermlineGenePair 5' Score
                            null,    // GermlineGenePair 3' Score
                            null,
                            NScores, query);
                }
            }
            // Purge with deltaScore runs once all combinations have been offered to the new
            // keeper.
            LogLikelihoods.Purge(deltaScore);
        }

        /// <summary>
        /// Writes one line per kept entry, in the keeper's index order: score, V, D and J names,
        /// then RV, RD1, RD2 and RJ, separated by tabs. Insertion counts, inserted bases and their
        /// scores are not written. An empty keeper gives an empty string.
        /// </summary>
        public string WriteLogLikelihoods()
        {
            var b = new StringBuilder();
            for (int ii = 0; ii < LogLikelihoods.Count; ii++)
            {
                // Append(double) formats the score with the current culture, so the decimal
                // separator depends on the running machine's settings.
                b.Append(LogLikelihoods[ii].Score);
                b.Append("\t" + LogLikelihoods[ii].Item.VGeneSegmentName);
                b.Append("\t" + LogLikelihoods[ii].Item.DGeneSegmentName);
                b.Append("\t" + LogLikelihoods[ii].Item.JGeneSegmentName);
                b.Append("\t" + LogLikelihoods[ii].Item.RV);
                b.Append("\t" + LogLikelihoods[ii].Item.RD1);
                b.Append("\t" + LogLikelihoods[ii].Item.RD2);
                b.Append("\t" + LogLikelihoods[ii].Item.RJ);
                // AppendLine ends each row with Environment.NewLine, so line endings follow the
                // platform.
                b.AppendLine();
            }
            return b.ToString();
        }
        #endregion
    }
}
