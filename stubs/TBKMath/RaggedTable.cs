// Stands in for RaggedTable of TBKMath, the maker's math library, which is not to be had:
// a tab-separated text table whose rows may differ in length, with only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TBKMath
{
    /// <summary>
    /// A tab-separated text table kept row by row, each row as long as its line; blank lines are
    /// skipped.
    /// </summary>
    public class RaggedTable
    {
        public List<List<string>> Data { get; private set; }
        public int NRows { get { return Data.Count; } }

        public RaggedTable(string fileName)
        {
            Data = File.ReadAllLines(fileName).Where(l => l.Trim().Length > 0).Select(l => l.Split('\t').ToList()).ToList();
        }
    }
}
