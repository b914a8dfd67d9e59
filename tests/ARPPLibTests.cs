using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ARPPLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ARPPLib's N-region draws and run folder. The library joins paths with "\\"; on Linux that
    /// is part of a file name, so the test looks under the same joined string.
    /// </summary>
    public class ARPPLibTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "arpplib-" + Guid.NewGuid().ToString("N"));
        private readonly string dir;

        public ARPPLibTests()
        {
            dir = Path.Combine(root, "run");
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void NRegionGeneratorDrawsOnlyTheGivenRegionsInProportionToTheirWeights()
        {
            var gen = new NRegionGenerator(new Dictionary<string, double> { { "A", 1 }, { "CC", 3 }, { "GGG", 0 } });
            var counts = new Dictionary<string, int>();
            for (int i = 0; i < 4000; i++)
            {
                string s = gen.Next();
                counts[s] = counts.TryGetValue(s, out int c) ? c + 1 : 1;
            }

            Assert.Equal(new[] { "A", "CC" }, counts.Keys.OrderBy(k => k));
            // Expected 3000 of 4000, standard deviation about 27.
            Assert.InRange(counts["CC"], 2850, 3150);
        }

        [Fact]
        public void FileManagerSetOutputFilesMakesTheRunFolderAndNamesItsFiles()
        {
            var fm = new FileManager { OutputDirectory = dir };
            fm.SetOutputFiles("run1");

            string run = dir + @"\run1";
            Assert.True(Directory.Exists(run));
            Assert.Equal(run + @"\RearrangementSummaries.txt", fm.SummaryFile);
            Assert.Equal(run + @"\ErrorLog.txt", fm.ErrorLogFile);
        }
    }
}
