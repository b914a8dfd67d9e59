// Stands in for Table of TBKMath, the maker's math library, which is not to be had:
// a tab-separated text table read whole into a grid of strings, with only the members the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TBKMath
{
    /// <summary>
    /// A tab-separated text table. Row 0 is whatever the file starts with (callers treat it as a
    /// header); blank lines are skipped, and short rows are padded with empty cells.
    /// </summary>
    public class Table
    {
        public string[,] Data { get; private set; }
        public int NRows { get { return Data.GetLength(0); } }
        public int NColumns { get { return Data.GetLength(1); } }

        public Table(string fileName) : this(File.ReadAllLines(fileName)) { }

        public Table(Stream stream) : this(readLines(stream)) { }

        Table(string[] lines)
        {
            List<string[]> rows = lines.Where(l => l.Trim().Length > 0).Select(l => l.TrimEnd('\r').Split('\t')).ToList();
            Data = new string[rows.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Length)];
            for (int i = 0; i < NRows; i++)
                for (int j = 0; j < NColumns; j++)
                    Data[i, j] = j < rows[i].Length ? rows[i][j] : string.Empty;
        }

        /// <summary>
        /// The cells of row i.
        /// </summary>
        public string[] Row(int i)
        {
            string[] row = new string[NColumns];
            for (int j = 0; j < NColumns; j++) row[j] = Data[i, j];
            return row;
        }

        static string[] readLines(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd().Split('\n');
        }
    }
}
