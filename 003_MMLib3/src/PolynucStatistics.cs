/*
 * Summarizes nucleotide collections. GetStats averages per-position probability vectors into a
 * consensus and measures how far members lie from it, and MeanMinPairwiseDistance compares two
 * collections by nearest-neighbour Hamming distance.
 */
using System;
using System.Linq;

namespace MMLib3 {
    public static class PolynucStatistics {
        public static PolynucSummaryStats GetStats(PolynucleotideCollection<char> pc) {
            PolynucSummaryStats pss;
            pss= new PolynucSummaryStats();
            pss.Consensus= new Polynucleotide<double[]>("Consensus",pc.MaxLength);
            PolynucleotideCollection<double[]> pmfs= Converter.ToPolynucleotidePMFCollection(pc);
            // Each position's consensus is the mean of the probability vectors of only those
            // members long enough to reach it; for example, at a position covered by three of five
            // members, ncount is 3.
            for (int i = 0; i < pmfs.MaxLength; i++) {
                int ncount= 0;
                double[] cpmf= new double[NucleotidePMFs.Dim];
                foreach (Polynucleotide<double[]> p in pmfs) {
                    if (p.Seq.Length > i) {
                        for (int j = 0; j < NucleotidePMFs.Dim; j++) {
                            cpmf[j] += p.Seq[i][j];
                        }
                        ncount++;
                    }
                }
                for (int j = 0; j < NucleotidePMFs.Dim; j++) {
                    cpmf[j] /=ncount;
                }
                pss.Consensus.Seq[i]=cpmf;
            }
            pss.MeanHammingDistancePerBase= 0.0;
            foreach (Polynucleotide<double[]> pd in pmfs) {
                pss.MeanHammingDistancePerBase+=Utilities.HammingDistance(pd.Seq, pss.Consensus.Seq);
            }
            // The summed distances are divided by member count times consensus length, giving a
            // per-base average.
            pss.MeanHammingDistancePerBase/=(pmfs.Count*pss.Consensus.Seq.Length);
            return (pss);
        }
        public static double MeanMinPairwiseDistance(PolynucleotideCollection<char> pc1, PolynucleotideCollection<char> pc2) {
            double[,] dist= new double[pc1.Count,pc2.Count];
            int index= 0;
            foreach (Polynucleotide<char> p0 in pc1) {
                int index1= 0;
                foreach (Polynucleotide<char> p1 in pc2) {
                    dist[index,index1]= Utilities.HammingDistance(p0.Seq, p1.Seq);
                    index1++;
                }
                index++;
            }
            // Each member of either collection contributes its distance to its nearest member of
            // the other, and the sum is divided by the total count; for example, with d(a,b)=2 and
            // d(a,c)=4, a gives 2, b gives 2 and c gives 4, so the mean is 8/3, about 2.67.
            double mean= 0;
            for (index=0; index<pc1.Count; index++) {
                double dmin= double.MaxValue;
                for(int i=0;i<pc2.Count;i++) {
                    if(dist[index,i]<dmin) {
                        dmin= dist[index,i];
                    }
                }
                mean += dmin;
            }
            for (int j=0; j<pc2.Count; j++) {
                double dmin= double.MaxValue;
                for(index=0; index<pc1.Count; index++) {
                    if(dist[index,j]<dmin) {
                        dmin= dist[index,j];
                    }
                }
                mean+=dmin;
            }
            mean/=(pc1.Count+pc2.Count);
            return (mean);
        }
    }
}
