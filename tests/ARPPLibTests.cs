/*
 * Tests three ARPPLib behaviours in a fresh temporary folder: FileManager's naming of a run's
 * output, ARPPUtilities.ToFasta for byte and PMF V pairings, and the prior reading one frequency
 * file per gene segment. The constructor makes a uniquely named root with a "run" folder inside
 * it, and Dispose deletes the root recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using MMLib3;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ARPPLib's run folder. The library joins paths with "\\"; on Linux that
    /// is part of a file name, so the test looks under the same joined string.
    /// </summary>
    public class ARPPLibTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format, 32 hex digits without dashes, gives each test instance its own
        /// root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "arpplib-" + Guid.NewGuid().ToString("N"));
        private readonly string dir;

        public ARPPLibTests()
        {
            dir = Path.Combine(root, "run");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // On Linux, the folder made as dir + "\\run1" is an entry of root named "run\run1", so
            // the recursive delete removes it too.
            Directory.Delete(root, true);
        }

        [Fact]
        public void FileManagerSetOutputFilesMakesTheRunFolderAndNamesItsFiles()
        {
            var fm = new FileManager { OutputDirectory = dir };
            fm.SetOutputFiles("run1");

            // A literal backslash is used instead of Path.Combine, so the expected paths match the
            // library's joined strings on every platform.
            string run = dir + @"\run1";
            Assert.True(Directory.Exists(run));
            Assert.Equal(run + @"\RearrangementSummaries.txt", fm.SummaryFile);
            Assert.Equal(run + @"\ErrorLog.txt", fm.ErrorLogFile);
        }

        [Fact]
        public void ToFastaWritesAVAlignmentWithoutTheCysteineFeature()
        {
            var q = new Polynucleotide<char>("q", "ACGTAC".ToCharArray());
            var bytes = PolynucleotidePair<byte, byte>.PrealignedPair(Converter.ToPolynucleotideByte(q), Converter.ToPolynucleotideByte(new Polynucleotide<char>("g", "ACGAAC".ToCharArray())));
            bytes.Features = new Dictionary<GeneFeatures, int>();
            // The PMF pair reuses the byte germline and shares its empty feature map, so both maps
            // should give the same FASTA text.
            var pmfs = PolynucleotidePair<double[], byte>.PrealignedPair(Converter.ToPolynucleotidePMF(q), bytes.PolyNuc1);
            pmfs.Features = bytes.Features;

            // Query and germline records come first, then header-only records for the absent D and
            // J, with CRLF line ends.
            string fasta = ">q\r\nACGTAC\r\n>g\r\nACGAAC\r\n>No D\r\n>No J\r\n";
            Assert.Equal(fasta, ARPPUtilities.ToFasta(new RearrangementMap<byte, byte> { VPair = bytes }));
            Assert.Equal(fasta, ARPPUtilities.ToFasta(new RearrangementMap<double[], byte> { VPair = pmfs }));
        }

        [Fact]
        public void ThePriorReadsTheFileOfEachSegmentTheLibrariesHold()
        {
            // Each file holds a header and one row, so V.txt yields IGHV1 with frequency 0.5.
            string[] files = new[] { "V", "J", "D" }.Select(s => Path.Combine(dir, s + ".txt")).ToArray();
            foreach (string f in files)
                File.WriteAllText(f, "Name\tCount\tFrequency\nIGH" + Path.GetFileNameWithoutExtension(f) + "1\t3\t0.5\n");
            var prior = new PriorOnRearrangementParameters();
            prior.ReadPMFs(files, new GeneSegmentLibraryCollection(ChainType.Heavy, Species.Homo_sapiens));

            Assert.Equal(new[] { "IGHV1" }, prior.VGeneLogPrior.Keys);
            Assert.Equal(new[] { "IGHJ1" }, prior.JGeneLogPrior.Keys);
            // The frequency 0.5 is stored as its natural log, about -0.693.
            Assert.Equal(Math.Log(0.5), prior.DGeneLogPrior["IGHD1"]);
        }
    }
}
