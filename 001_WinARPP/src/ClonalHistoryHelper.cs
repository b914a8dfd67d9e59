/*
 * Holds a ClonalSequences set together with an output path, which starts as the process's current
 * directory, and a clone id, which starts as a placeholder string.
 */
using System;
using ARPPLib;
using System.IO;
using System.Windows;

namespace WinARPP
{
    public class ClonalHistoryHelper
    {
        public ClonalSequences CS;

        public String Path;
        public String CloneID;

        CloneSigDialog csDialog;

        public ClonalHistoryHelper(ClonalSequences cs)
        {
            CS = cs;
            Path = Environment.CurrentDirectory;
            CloneID = "NoIDGiven";
        }
    }
}
