/*
 * Scans a pairwise alignment with a sliding window of odd width. Every gap-free window of the
 * second sequence is tallied as a motif string. A mutation is recorded whenever the window's
 * centre base differs between the two sequences. Counts and Mutations keep accumulating across
 * calls to ComputeSubstitutions.
 */
using System;
using System.Collections.Generic;

namespace MMLib3
{
    public  class MotifAnalyzer
    {
        public List<MotifMutation> Mutations;
        public Dictionary<string, int> Counts;
        private int motifWidth = 5;

        public int MotifWidth
        {
            get { return this.motifWidth; }
            // Even widths are raised to the next odd one (4 becomes 5), so a window has a single
            // centre base.
            set
            {
                if (value % 2 == 0)
                {
                    this.motifWidth = value + 1;
                }
                else
                {
                    this.motifWidth = value;
                }
            }
        }
        public MotifAnalyzer()
        {
            this.Mutations = new List<MotifMutation>();
            this.Counts = new Dictionary<string, int>();
        }
        public void ComputeSubstitutions(PolynucleotidePair<byte, byte> pair)
        {
            bool hasGap;
            // Width 5 gives centre offset 2.
            int iMiddleOfMotif = this.motifWidth / 2;
            // pair.Index has one entry per alignment column: [0] is a position in PolyNuc0, [1] a
            // position in PolyNuc1, and -1 marks a gap. An alignment shorter than the window
            // yields no windows.
            for (int motifStart = 0; motifStart <= pair.Index.Length - this.motifWidth; motifStart++)
            {
                hasGap = false;
                byte[] tMotif = new byte[motifWidth];
                for (int subPos = 0; subPos < this.motifWidth; subPos++)
                {
                    // A window is dropped as soon as any column has a -1 index or byte 16 on
                    // either side.
                    if (pair.Index[subPos + motifStart][1] > -1 && pair.PolyNuc1.Seq[pair.Index[subPos + motifStart][1]] != 16
                        && pair.Index[subPos + motifStart][0] > -1 && pair.PolyNuc0.Seq[pair.Index[subPos + motifStart][0]] != 16)
                    {
                        tMotif[subPos] = pair.PolyNuc1.Seq[pair.Index[subPos + motifStart][1]];
                    }
                    else
                    {
                        hasGap = true;
                        break;
                    }
                }
                if (!hasGap)
                {
                    string tMotifString = new string(Converter.ToChars(tMotif));
                    if (!this.Counts.ContainsKey(tMotifString))
                    {
                        this.Counts.Add(tMotifString, 0);
                    }
                    this.Counts[tMotifString]++;
                    // The centre bases are compared with NucleotideBytes.AreConsistent. The
                    // recorded Position is the centre's index in PolyNuc1, and Destination is
                    // PolyNuc0's base there.
                    if (!NucleotideBytes.AreConsistent(pair.PolyNuc1.Seq[pair.Index[motifStart + iMiddleOfMotif][1]], pair.PolyNuc0.Seq[pair.Index[motifStart + iMiddleOfMotif][0]]))
                    {
                        this.Mutations.Add(new MotifMutation()
                        {
                            Position = pair.Index[motifStart + iMiddleOfMotif][1],
                            Destination = Converter.ToChar(pair.PolyNuc0.Seq[pair.Index[motifStart + iMiddleOfMotif][0]]),
                            Motif = tMotifString  
                        });
                    }
                }
            }
        }
    }
}
