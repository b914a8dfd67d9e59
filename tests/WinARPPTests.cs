using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using ARPPLib;
using Xunit;

namespace Tests
{
    /// <summary>Tests that change HOME run alone.</summary>
    [CollectionDefinition("HOME", DisableParallelization = true)]
    public class HomeCollection { }

    /// <summary>S1: what the main window's start does besides showing itself.</summary>
    [Collection("HOME")]
    public class StartTests
    {
        [Fact]
        public void CreateEnvironmentMakesOutputFolderAndRunLogAndKeepsAnExistingLog()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                var first = new FileManager();
                first.CreateEnvironment();
                Assert.True(Directory.Exists(first.OutputDirectory));
                Assert.Equal(RunInfo.Header, File.ReadAllText(first.RunLogFile));
                File.AppendAllText(first.RunLogFile, "run1\r\n");

                var second = new FileManager();
                second.CreateEnvironment();
                Assert.Equal(first.OutputDirectory, second.OutputDirectory);
                Assert.Equal(RunInfo.Header + "run1\r\n", File.ReadAllText(second.RunLogFile));
                Assert.Equal("RunID\tTotalTime\r\n", File.ReadAllText(second.TimingFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void StartupUriNamesACompiledPage()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "WinARPP.sln")))
                root = Path.GetDirectoryName(root);
            string startupUri = XDocument.Load(Path.Combine(root, "001_WinARPP", "src", "QIIG", "App.xaml")).Root.Attribute("StartupUri").Value;
            // App.xaml compiles to no page of its own, so StartupUri resolves against the application's root.
            string page = new Uri(new Uri("http://app/"), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant();

            var pages = new List<string>();
            using (var reader = new ResourceReader(Assembly.Load("WinARPP").GetManifestResourceStream("WinARPP.g.resources")))
            {
                var e = reader.GetEnumerator();
                while (e.MoveNext())
                    pages.Add((string)e.Key);
            }
            Assert.Contains(Path.ChangeExtension(page, ".baml"), pages);
        }
    }
}
