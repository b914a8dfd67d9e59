/*
 * Reads the StartupUri from App.xaml, turns it into a lowercase root-relative path and checks that
 * the WinARPP assembly's compiled resources hold a matching BAML entry, so startup names a page
 * that was built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>S1: the application definition reaches the main window.</summary>
    public class StartTests
    {
        [Fact]
        public void StartupUriNamesACompiledPage()
        {
            string root = AppContext.BaseDirectory;
            // Climbs from the test output folder to the one holding WinARPP.sln, which anchors the
            // path to App.xaml.
            while (!File.Exists(Path.Combine(root, "WinARPP.sln")))
                root = Path.GetDirectoryName(root);
            string startupUri = XDocument.Load(Path.Combine(root, "001_WinARPP", "src", "QIIG", "App.xaml")).Root.Attribute("StartupUri").Value;
            // App.xaml compiles to no page of its own, so StartupUri resolves against the application's root.
            string page = new Uri(new Uri("http://app/"), startupUri).AbsolutePath.TrimStart('/').ToLowerInvariant();

            var pages = new List<string>();
            // WPF stores compiled pages in the "<assembly>.g.resources" stream, keyed by lowercase
            // paths ending in .baml.
            using (var reader = new ResourceReader(Assembly.Load("WinARPP").GetManifestResourceStream("WinARPP.g.resources")))
            {
                var e = reader.GetEnumerator();
                while (e.MoveNext())
                    pages.Add((string)e.Key);
            }
            // For example, "MainWindow.xaml" becomes "mainwindow.xaml" and then "mainwindow.baml".
            Assert.Contains(Path.ChangeExtension(page, ".baml"), pages);
        }
    }
}
