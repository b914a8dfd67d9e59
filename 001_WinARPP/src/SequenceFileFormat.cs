/*
 * Lists two sequence file formats as enum values: FASTA and FASTQ.
 */
namespace WinARPP
{
    enum SequenceFileFormat
    {
        FASTA,
        FASTQ
    }
}
