/*
 * Aligns a collection of sequences by passing its FASTA text to the native clustalo library and
 * parsing the aligned FASTA it writes back. The output buffer holds the sequence count times the
 * input text length, so 3 sequences whose FASTA text is 400 characters get room for 1200.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MMLib3
{
    public static class ClustalWrapper
    {
        [DllImport("clustalo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int run_clustalo(string options, string input_data, StringBuilder align_output, int align_buf_len);

        public static PolynucleotideCollection<char> RunClustalOmega(PolynucleotideCollection<char> pc)
        {
            string fastaRepresentation = Writer.WriteFasta(pc);

            int lengthOfOutput = pc.Count * fastaRepresentation.Length;

            StringBuilder strbld = new StringBuilder(lengthOfOutput);

            // Only a return of 0 counts as success; anything else means there is no alignment.
            int code = run_clustalo(null, fastaRepresentation, strbld, strbld.Capacity);
            if (code != 0)
                throw new Exception("Clustal Omega failed with code " + code + ".");

            try
            {
                return Reader.ParseFasta(strbld.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
