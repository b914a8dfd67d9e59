using System;
using System.IO;
using ARPPLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ARPPLib's run folder. The library joins paths with "\\"; on Linux that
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
