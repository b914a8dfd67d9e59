/*
 * Builds a row-by-row merged view of one query aligned against a V gene, an optional D gene and a
 * J gene. Both factory methods follow the same path. They take the query and gene sequences from
 * the pairs and find a query position from the V Cys2Start feature. They then add blank padding
 * rows and copy the V rows. Last come insertion rows, D rows and J rows, whose query positions are
 * shifted by that position. The first method reads the pairs from a RearrangementMap and allows a
 * missing D or J. The second takes the pairs directly.
 */
using System;
using MMLib3;
using System.Linq;
using System.Collections.Generic;
namespace ARPPLib
{
    public class ParsedARAlignment<T, U>
    {

        public Polynucleotide<T> Query;
        public Polynucleotide<U> VGene;
        public Polynucleotide<U> DGene;
        public Polynucleotide<U> JGene;
        /// <summary>
        /// Each row is {query position, V position, D position, J position}, with -1 where that
        /// sequence has no residue in the row.
        /// </summary>
        public List<int[]> Index;

        public static ParsedARAlignment<T, U> MakeParsedARAlignment(RearrangementMap<T, U> rMap)
        {
            ParsedARAlignment<T, U> parsedAlignment = new ParsedARAlignment<T, U>();

            // Without a V pair the result keeps every field null, including Index, so callers must
            // check for this before reading rows.
            if (rMap.VPair == null)
            {
                return parsedAlignment;
            }

            parsedAlignment.Query = rMap.VPair.PolyNuc0;
            parsedAlignment.VGene = rMap.VPair.PolyNuc1;
            if (rMap.JPair != null)
                parsedAlignment.JGene = rMap.JPair.PolyNuc1;
            else
                parsedAlignment.JGene = null;
            if (rMap.DPair != null)
                parsedAlignment.DGene = rMap.DPair.PolyNuc1;
            else
                parsedAlignment.DGene = null;
            
            int offset = -1;
            if (rMap.VPair.Features.ContainsKey (GeneFeatures.Cys2Start))
                offset = rMap.VPair.Features [GeneFeatures.Cys2Start] + 2;
            // Needs the Cys2Start feature: without it offset stays -1 and Index[-2] throws. D and J
            // positions are shifted by this query position.
            int firstNucleotide = rMap.VPair.Index [offset - 1] [0] + 1; //Index of first Aminoacid after CDR3
            
            parsedAlignment.Index = new List<int[]> ();

            // Adds one all -1 row per unaligned start position, using the larger of the first
            // query and first V positions; for example, a first V row of {3, 7} adds 7 rows.
            for (int i = Math.Max(rMap.VPair.Index[0][0], rMap.VPair.Index[0][1]); i > 0; i--)
			{
                parsedAlignment.Index.Add(new int[]{-1, -1, -1, -1});
            }

            // V rows keep their own query and V positions, since they are not shifted by
            // firstNucleotide.
            for (int i = 0; i < rMap.VPair.Index.Length; i++)
            {
				parsedAlignment.Index.Add(new int[]{rMap.VPair.Index[i][0], rMap.VPair.Index[i][1], -1, -1});
            }
            
            // Query position of the last V row; insertion rows continue counting from here.
            int lastIndex = rMap.VPair.Index.Last()[0];
            int numInsert = 0;
            
            if (rMap.DPair != null)
            {
                // Turns the query gap between V and D into insertion rows; for example, lastIndex
                // 100, firstNucleotide 90 and a D start of 15 give 15+90-100-1 = 4 rows for query
                // 101 to 104. A zero or negative count adds none.
                numInsert = rMap.DPair.Index[0][0] + firstNucleotide - lastIndex -1;
                for (int i = 0; i < numInsert; i++)
                    parsedAlignment.Index.Add(new int[] {lastIndex + i + 1, -1, -1, -1});
                
                for (int i = 0; i < rMap.DPair.Index.Length; i++) {
                    parsedAlignment.Index.Add (new int[] { 
                        rMap.DPair.Index [i] [0] + firstNucleotide, -1, rMap.DPair.Index [i] [1], -1 });
                }

                // Moves lastIndex to the last D query position by counting each D row as one query
                // position; for example, 100 + 4 + 10 = 114 for ten D rows.
                lastIndex += numInsert + rMap.DPair.Index.Length;     
            }
            
            if (rMap.JPair != null) {
                // Applies the same gap rule as for D, measured from the end of D when D is present
                // and from the end of V otherwise.
                numInsert = rMap.JPair.Index [0] [0] + firstNucleotide - lastIndex - 1;
                for (int i = 0; i < numInsert; i++)
                    parsedAlignment.Index.Add (new int[] { lastIndex + i + 1, -1, -1, -1 });
			
                for (int i = 0; i < rMap.JPair.Index.Length; i++) {
                    parsedAlignment.Index.Add (new int[] { rMap.JPair.Index [i] [0] + firstNucleotide, -1, -1, rMap.JPair.Index [i] [1] });
                }
            }
            
            return parsedAlignment;
        }

        /// <summary>
        /// Builds the same rows as the map-based overload, but jPair is required and dPair is
        /// optional.
        /// </summary>
        public static ParsedARAlignment<T, U> MakeParsedARAlignment(PolynucleotidePair<T, U> vPair, PolynucleotidePair<T, U> jPair, PolynucleotidePair<T, U> dPair = null)
        {
            int offset = -1;
            if (vPair.Features.ContainsKey(GeneFeatures.Cys2Start))
                offset = vPair.Features[GeneFeatures.Cys2Start] + 2;
            int firstNucleotide = vPair.Index[offset - 1][0] + 1; //Index of first Aminoacid after CDR3

            ParsedARAlignment<T, U> parsedAlignment = new ParsedARAlignment<T, U>();
            parsedAlignment.Query = vPair.PolyNuc0;
            parsedAlignment.VGene = vPair.PolyNuc1;
            parsedAlignment.JGene = jPair.PolyNuc1;
            if (dPair != null)
                parsedAlignment.DGene = dPair.PolyNuc1;
            else
                parsedAlignment.DGene = null;
            
            parsedAlignment.Index = new List<int[]>();

            // Applies the same padding rule as the map-based overload.
            for (int i = Math.Max(vPair.Index[0][0], vPair.Index[0][1]); i > 0; i--)
			{
				
                parsedAlignment.Index.Add(new int[]{-1, -1, -1, -1});
            }


            for (int i = 0; i < vPair.Index.Length; i++)
            {
                parsedAlignment.Index.Add(new int[] { vPair.Index[i][0], vPair.Index[i][1], -1, -1 });
            }
            
            int lastIndex = vPair.Index.Last()[0];
            int numInsert = 0;
            
            if (dPair != null)
            {
                // The D offset and insertion count follow the same arithmetic as the map-based
                // overload.
                numInsert = dPair.Index[0][0] + firstNucleotide - lastIndex -1;
                for (int i = 0; i < numInsert; i++)
                    parsedAlignment.Index.Add(new int[] {lastIndex + i + 1, -1, -1, -1});

                for (int i = 0; i < dPair.Index.Length; i++)
                {
                    parsedAlignment.Index.Add(new int[] { 
                        dPair.Index [i] [0] + firstNucleotide, -1, dPair.Index[i][1], -1 });
                }

                lastIndex += numInsert + dPair.Index.Length;     
            }

            numInsert = jPair.Index[0][0] + firstNucleotide - lastIndex - 1;
            
            if (jPair != null)
            {
                for (int i = 0; i < numInsert; i++)
                    parsedAlignment.Index.Add(new int[] {lastIndex + i + 1, -1, -1, -1});

                for (int i = 0; i < jPair.Index.Length; i++)
                {
                    // J rows put the gene position in the fourth column and leave V and D at -1.
                    parsedAlignment.Index.Add(new int[] { jPair.Index[i][0] + firstNucleotide, -1, -1, jPair.Index[i][1] });
                }
            }
            
            return parsedAlignment;
        }
    }
}
