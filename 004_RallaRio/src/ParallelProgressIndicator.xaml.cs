using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RallaRio
{
    /// <summary>
    /// This class encapsulates the individual progress bars used to indicate sub-
    /// task progress as well as the overall task progress.  It is instantiated 
    /// with the number of threads and draws the progress bars on its own canvas.
    /// </summary>
    public partial class ParallelProgressIndicator : UserControl
    {
        public ProgressBarWithTextBox[] progressIndicators;
        public ProgressBarWithTextBox mainProgressIndicator;
        private object lockObject = new object();

        #region Constructor
        /// <summary>
        /// Must be built on the UI thread, since its child controls belong to the Dispatcher that
        /// later Invoke calls target.
        /// </summary>
        public ParallelProgressIndicator(int nThreads)
        {
            this.InitializeComponent();

            double line1 = 25.0;
            // The overall bar sits 25 pixels down, below the header labels.
            this.mainProgressIndicator = new ProgressBarWithTextBox(this.canvas, line1);

            double increment = 20.0;

            this.mainProgressIndicator.ProgressBar.Minimum = 0;
            this.mainProgressIndicator.ProgressBar.Value = 0;

            this.progressIndicators = new ProgressBarWithTextBox[nThreads];
            for (int i = 0; i < nThreads; i++) 
            {
                this.progressIndicators[i] = new ProgressBarWithTextBox (this.canvas, 
                    line1 + (i + 1.5) * increment);
                this.progressIndicators[i].ProgressBar.Minimum = 0;
                this.progressIndicators[i].ProgressBar.Value = 0;
                this.progressIndicators[i].ThreadIDBox.Text = (i + 1).ToString();
            }

            // Sized so the last bar fits: 4 threads gives (4 + 1.5) * 20 + 25 = 135 pixels.
            this.canvas.Height = (nThreads + 1.5) * increment + line1;
            this.Height = this.canvas.Height;

            this.canvas.Width = 300;
            this.Width = this.canvas.Width;
        }
        #endregion

        #region Initialization and Increments
        /// <summary>
        /// This method sets the data set sizes with the numbers of records as
        /// incremented for each sub-task completed event.  
        /// </summary>
        /// <param name="values">the number of records per thread</param>
        /// <param name="totalNumTasks">total number of records over all threads</param>
        public void SetProgressIndicators(List<int> values,int totalNumTasks=-1)
        {
            // Sum of the listed sizes, shown only when no positive total is given.
            int checkNumRecords = 0;
            // values may be shorter than the bar array but not longer, or the index runs past the
            // last bar.
            for (int i = 0; i < values.Count();i ++ )
            {
                this.progressIndicators[i].ProgressBar.Maximum = values[i];
                this.progressIndicators[i].ProgressBar.Value = 0;
                this.progressIndicators[i].TaskCountBox.Text = values[i].ToString();

                checkNumRecords += values[i];
            }
            this.mainProgressIndicator.ProgressBar.Value = 0;
            // A positive total covers every packet, not only those shown now, so the overall bar
            // spans the whole job.
            if (totalNumTasks > 0)  // called by ParallelWorkManager
            {
                this.mainProgressIndicator.ProgressBar.Maximum = totalNumTasks;
                this.mainProgressIndicator.TaskCountBox.Text = totalNumTasks.ToString();
            }
            else // called directly (presumably) for limited inspection in readers
            {
                this.mainProgressIndicator.ProgressBar.Maximum = values.Sum();
                this.mainProgressIndicator.TaskCountBox.Text = checkNumRecords.ToString();
            }
            this.mainProgressIndicator.ThreadIDBox.Text = "all";
        }
        /// <summary>
        /// This method increments for a single thread's progress bar and its
        /// corresponding progress bar for the overall job.
        /// </summary>
        /// <param name="i"></param>
        /// <param name="increment"></param>
        public void IncrementProgressBar(int i,double increment)
        {
            this.progressIndicators[i].ProgressBar.Value += increment;
            this.mainProgressIndicator.ProgressBar.Value += increment;
           
        }
        #endregion
        #region Clear Progres Bars
        public void ClearProgressBar(int i)
        {
            this.progressIndicators[i].Dispatcher.Invoke((Action)(() =>
                            {
                                this.progressIndicators[i].
                                 ProgressBar.Value = 0;
                            }));
        }
        public void ClearAll()
        {
            this.mainProgressIndicator.Dispatcher.Invoke((Action)(() =>
                {
                    this.mainProgressIndicator.ProgressBar.Value = 0;
                }));
            foreach (ProgressBarWithTextBox pBar in this.progressIndicators)
            {
                pBar.Dispatcher.Invoke((Action)(() =>
                            {
                                pBar.ProgressBar.Value = 0;
                            }));
            }
        }
        #endregion
    }
}
