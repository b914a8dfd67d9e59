/*
 * Maps amino-acid letters to hydrophobicity values read once from an embedded table, and turns a
 * polypeptide string into a per-residue profile.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using TBKMath;

namespace MMLib3 {
    public static class PolypeptideProperties {
        private static Dictionary<char, double> kyteDoolittle;
        static PolypeptideProperties() {
            kyteDoolittle = new Dictionary<char, double>();
            Table table;
            using (Stream data = Assembly.GetExecutingAssembly().GetManifestResourceStream("MMLib3.data.KyteDoolittle.txt")) {
                table = new Table(data);
            }
            // Row 0 is skipped as a header; each later row keys the first character of column 0 to
            // its column-1 value, parsed culture-invariantly, and a repeated key makes Add throw.
            for (int i = 1; i < table.NRows; i++) {
                kyteDoolittle.Add(table.Data[i, 0].ToCharArray()[0], Double.Parse(table.Data[i, 1], System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        public static double[] ComputeHydrophobicityProfile(string polypeptide) {
            double[] profile= new double[polypeptide.Length];
            for (int i = 0; i < polypeptide.Length; i++) {
                // Lookups are case-sensitive, and a letter missing from the table gives NaN.
                if (kyteDoolittle.ContainsKey(polypeptide[i])) {
                    profile[i]= kyteDoolittle[polypeptide[i]];
                } else {
                    profile[i]=double.NaN;
                }
            }
            return(profile);
        }
    }
}
