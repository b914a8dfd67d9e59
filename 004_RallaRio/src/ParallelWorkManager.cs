using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;


namespace RallaRio
{
    #region Private Event Declaration
    /// <summary>
    /// These delegates declare the event handlers used by the ParallelWorkManager and Worker classes.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public delegate void AllWorkCompletedEventHandler<T>
            (object sender, WorkCompletedEventArgs<T> e);
    public delegate void StepCompletedEventHandler(object sender, StepCompletedEventArgs e);
    public delegate void WorkCompletedEventHandler<T>
            (object sender, WorkCompletedEventArgs<T> e);
    #endregion

    /// <summary>
    /// This generic class encapsulates the behavior for parallelized execution and
    /// combination of results of a list task (assigned to a Worker class instance) 
    /// that is assigned to each thread.  This generic class is formed by a class pair
    /// chosen on the basis of the input data type and results data type.
    /// 
    /// The class is instantiated independently of the Worker classes.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="U"></typeparam>
    public class ParallelWorkManager<T,U>
    {
        private object lockObject = new object();

        #region Event Function Code Block
        /// <summary>
        /// This class implements an event definition, using a class-specific event
        /// handler (see previous code block).  The event handler is invoked to pass
        /// arguments to the event handler method when the AllWorkCompletedEvent has been
        /// fired.  
        /// </summary>
        public event AllWorkCompletedEventHandler<U> AllWorkCompletedEvent
        {
            add
            {
                // Lock-free add: retries until no other thread has swapped the delegate between
                // the read and the CompareExchange, so concurrent subscriptions are never lost.
                AllWorkCompletedEventHandler<U> current = this._AllWorkCompleted;
                AllWorkCompletedEventHandler<U> previous;
                do
                {
                    previous = current;
                    AllWorkCompletedEventHandler<U> combined =
                        (AllWorkCompletedEventHandler<U>)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.
                        CompareExchange<AllWorkCompletedEventHandler<U>>
                        (ref this._AllWorkCompleted, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that is not
                // subscribed leaves the list unchanged.
                AllWorkCompletedEventHandler<U> current = this._AllWorkCompleted;
                AllWorkCompletedEventHandler<U> previous;
                do
                {
                    previous = current;
                    AllWorkCompletedEventHandler<U> combined =
                        (AllWorkCompletedEventHandler<U>)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.
                        CompareExchange<AllWorkCompletedEventHandler<U>>
                        (ref this._AllWorkCompleted, combined, previous);
                }
                while (current != previous);
            }
        }
        #endregion

        #region Local Variables
        private AllWorkCompletedEventHandler<U> _AllWorkCompleted;
        public ParallelProgressIndicator PPI;
        private List<IEnumerable<T>> data;  // data packets to process in parallel
        private Worker<T, U> worker;        // work to be done on the packet
        private int numPackets;             // number of data packets
        private List<int> taskSize;         // size of each packet for progress bars
        public List<U> AggregatedResults;   // in progress aggregate data for return
        /// <summary>
        /// Incremented per thread started in Go and decremented only when a finished thread finds
        /// no packet left; reaching 0 triggers Reset.
        /// </summary>
        private int nActiveWorkers;         // number of active execution threads
        /// <summary>
        /// Index into data of the next packet to hand out; once it reaches numPackets no more
        /// threads are started.
        /// </summary>
        private int nextPacketNumber;       // next available packet to processed
        private int maxNumberThreads;       // maximum number of processes to use
        #endregion
        /*
         *  Constructor: sets up the work management by instantiating the progess indicators,
         *  pulling out the metadata about the packets.  It also binds the events 
         */
        #region Constructor
        public ParallelWorkManager(IEnumerable<IEnumerable<T>> data, Worker<T, U> worker,
            int maxNumThreads)
        {
            this.worker = worker;    // copy the work assignment
            
            // if (quickly) calls .Count() on data if the object is a list or array.  
            // Otherwise it just counts the data.
            numPackets = data.Count();  // Store the number of packets
            // Materialised so packets can be indexed by number and counted again; data.Count()
            // above may enumerate the source once more.
            this.data = data.ToList();  // Store the packets
            maxNumberThreads = maxNumThreads; // Store the max. number of execution threads

            
            // Determine numbers of progress indicators and the number of data sets
            int nBars = Math.Min(numPackets, maxNumberThreads);  // the number of concurrent threads

            // Creates the progress display.
            PPI = new ParallelProgressIndicator(nBars);  
            // collect data set sizes
            this.taskSize = new List<int>();
            for (int i = 0; i < numPackets; i++)
            {
                // Each packet's record count sets its bar maximum; the overall maximum is their
                // sum, e.g. packets of 100, 50 and 30 give 180.
                this.taskSize.Add(this.data[i].Count());
            }
            // initialize the progress bars
            List<int> first = new List<int>();
            for (int j = 0; j < nBars; j++)
            {
                // The first nBars packets are the ones Go starts, so their sizes seed the bars in
                // the same order.
                first.Add(this.taskSize[j]);
            }
            PPI.SetProgressIndicators(first, this.taskSize.Sum());

            // bind event handler methods to worker's OnCompleted events
            worker.OnWorkCompleted += new WorkCompletedEventHandler<U>(threadWorkCompleted);
            // Handlers are bound once per manager; a worker shared between managers would report
            // to all of them.
            worker.OnStepCompleted += new StepCompletedEventHandler(this.stepWorkCompleted);

        }
        #endregion

        /*
         * This function is called when a worker thread completes its assigned
         * work, and it fires an event only if the last thread 
         * (as indicated by the .activeWorkers count) has completed.  
         */
        #region Event Handler Method
        protected void threadWorkCompleted(object sender,            // event passer
                                           WorkCompletedEventArgs<U> p) // event arguments
        {
            // AggregatedResults is created in Go, so this handler only works after Go has run.
            int thisPacketNumber = -1;
            lock (this.AggregatedResults)
            {
                // move data to the localized storage area
                this.AggregatedResults.AddRange(p.Results);
                // The next packet is claimed, or the thread retires, under the lock, so no two
                // threads take the same packet and only the last one to retire sees 0.
                if (nextPacketNumber < numPackets)
                    thisPacketNumber = nextPacketNumber++;
                else
                    nActiveWorkers--;

                // if this is the last thread firing an event, decrement tally and return all results
                if (nActiveWorkers == 0)  // last thread finishing decrements activeWorkers to 0
                {
                    WorkCompletedEventArgs<U> e = new WorkCompletedEventArgs<U>(
                        AggregatedResults, -1);
                    if (_AllWorkCompleted != null)
                    {
                        _AllWorkCompleted(this, e);  // fire a global event indicating work is all done
                    }
                }
            }

            // overwrite old progress indicators with the nextPacket
            if (thisPacketNumber >= 0)
            {
                Tuple<IEnumerable<T>, int> Target = new Tuple<IEnumerable<T>, int>(
                    data[thisPacketNumber], p.IndicatorIndex);
                Thread t = new Thread(worker.Task);
                t.IsBackground = true;
                t.Start(Target);
                // update the ProgressBars
                lock (PPI)
                {
                    // Bars belong to the UI thread, so each change is marshalled via
                    // Dispatcher.Invoke, which blocks until the UI thread runs it.
                    this.PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(
                     (Action)(() =>
                     {
                         this.PPI.progressIndicators[p.IndicatorIndex].ProgressBar.Maximum = 
                         this.taskSize[thisPacketNumber];
                     }));
                    this.PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(
                      (Action)(() =>
                      {
                          this.PPI.progressIndicators[p.IndicatorIndex].
                              ProgressBar.Value = 0;
                      }));
                    this.PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(
                     (Action)(() =>
                     {
                         this.PPI.progressIndicators[p.IndicatorIndex].
                             TaskCountBox.Text =
                             this.taskSize[thisPacketNumber].ToString();
                     }));
                }
            }
            if (nActiveWorkers == 0)
            {
                // Clears all bars once every worker has retired; AggregatedResults is kept, so the
                // completed results stay readable.
                this.Reset();
            }
        }
        #endregion

        #region Progress Indicator Handler Method
        /// <summary>
        /// This method is bound to steps in the packet-level execution, and increments
        /// the progress indicators for each step and the overall execution, NOT the
        /// load-level progress indicators.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void stepWorkCompleted(object sender,   // event passer
                                           StepCompletedEventArgs e) // event arguments
        {
            // increments the packet-level progress bar
            lock (PPI)
            {
                // e.ID selects the thread bar; each step advances that bar and the overall bar by
                // one record.
                this.PPI.progressIndicators[e.ID].ProgressBar.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.PPI.progressIndicators[e.ID].
                        ProgressBar.Value += 1;
                    }));
                this.PPI.mainProgressIndicator.ProgressBar.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.PPI.mainProgressIndicator.
                        ProgressBar.Value += 1;
                    }));
            }
        }
        #endregion

        #region Execution Methods Go/Reset
        /// <summary>
        /// This calls the interior function called by each thread, fed to the ingress method of the threads,
        /// indexing on the packet number.
        /// </summary>
        public void Go()
        {
            // A fresh list per run, so results of an earlier run are not mixed in.
            AggregatedResults = new List<U>();
            nActiveWorkers = 0;   // no existing threads yet
            nextPacketNumber = 0;

            int n_bars_required = 0;
            // Starts at most maxNumberThreads threads; the rest of the packets are started from
            // threadWorkCompleted as threads finish, which waits on the lock until all are counted.
            lock (AggregatedResults)
            {
                for (int i = 0; i < Math.Min(numPackets, maxNumberThreads); i++)
                {
                    Thread t = new Thread(worker.Task);
                    t.IsBackground = true;
                    // The bar index equals the loop index here, so thread i reports on bar i.
                    Tuple<IEnumerable<T>, int> Target = new Tuple<IEnumerable<T>, int>(data[i],n_bars_required);
                
                    t.Start(Target);
                    nActiveWorkers += 1;  // iterate counter after thread starts
                    nextPacketNumber += 1;
                    n_bars_required += 1;
                }
            }
        }

        /// <summary>
        /// Zeroes the bars and count boxes but leaves maxima and packet state; Go must be called
        /// again to rerun.
        /// </summary>
        public void Reset()
        {
            // reset the main progress bar
            PPI.mainProgressIndicator.Dispatcher.Invoke((Action)(() =>
                           {
                               this.PPI.mainProgressIndicator.
                                ProgressBar.Value = 0;
                           }));
            PPI.mainProgressIndicator.Dispatcher.Invoke((Action)(() =>
                           {
                               this.PPI.mainProgressIndicator.
                                TaskCountBox.Text = "0";
                           }));

            // reset the n_data progress bars
            foreach (ProgressBarWithTextBox pBar in this.PPI.progressIndicators)
            {
                pBar.Dispatcher.Invoke((Action)(() =>
                           {
                               pBar.
                                ProgressBar.Value = 0;
                           }));
                pBar.Dispatcher.Invoke((Action)(() =>
                           {
                               pBar.
                                TaskCountBox.Text = "0";
                           }));
            }
        }
        #endregion
    }
}
