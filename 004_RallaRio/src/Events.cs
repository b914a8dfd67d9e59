using System;
using System.Collections.Generic;

namespace RallaRio
{
    #region Event Object Declaration
    /// <summary>
    /// Class define the args passed in the WorkCompletedEvents.
    /// n.b., this is generic to a data type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class WorkCompletedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Combined results of every packet when raised as the overall completion event; the
        /// packet's own output when raised by a worker.
        /// </summary>
        public List<T> Results;
        /// <summary>
        /// Index of the progress bar the finished thread used; the overall completion event passes
        /// -1 because no single bar applies.
        /// </summary>
        public int IndicatorIndex;
        public WorkCompletedEventArgs(List<T> results,int indicatorIndex)
        {
            this.Results = results;
            this.IndicatorIndex = indicatorIndex;
        }
    }

    /// <summary>
    /// This class encapsulates the args passed in each StepCompleted event.
    /// </summary>
    public class StepCompletedEventArgs : EventArgs
    {
        public int ID;
        /// <summary>
        /// ID is used as the index of the thread progress bar to advance, so it must lie in
        /// 0..nThreads-1.
        /// </summary>
        public StepCompletedEventArgs(int i)
        {
            ID = i;
        }
    }

    public class ParseCompletedEventArgs : EventArgs
    {
        public object OutData;
        public ParseCompletedEventArgs()
        {
        }
    }
    #endregion
}
