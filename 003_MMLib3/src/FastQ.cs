/*
 * Declares FASTQ reader states and a record pairing a unique-sequence collection with
 * string-to-list maps.
 */
using System.Collections.Generic;
namespace MMLib3
{
    public enum FastqReaderState
    {
        Start,
        ReadingSeq,
        ReadingQScore,
        Waiting
    };

    public struct PolynucleotideCollectionReductionKey
    {
        public PolynucleotideCollection<char> UniqueSequences;
        public Dictionary<string, List<string>> Replicates;
    }
}
