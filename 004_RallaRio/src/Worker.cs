using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq.Expressions;

namespace RallaRio
{
    /// <summary>
    /// This class encapsulates the "batch" (operator performed on each
    /// data packet) and executes the task and fires an event as the work completes
    /// to notify the instantiating ParallelWorkManager class.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="U"></typeparam>
    public abstract class Worker<T, U>
    {

        #region Object-Specific Event Function Pointers
        /// <summary>
        /// Raised by the Task implementation when its packet is done; the manager then starts the
        /// next packet on the same bar.
        /// </summary>
        public virtual event WorkCompletedEventHandler<U> OnWorkCompleted;
        /// <summary>
        /// Raised once per processed record with the bar index, which advances that bar and the
        /// overall bar by one.
        /// </summary>
        public virtual event StepCompletedEventHandler OnStepCompleted;
        #endregion
        /*
         * This function is encapsulates the code that runs on a thread when
         * creating parallelized instances of the Task.  This function, when
         * overridden, contains all of the code that is executed on each step
         * in the task.  This function can be replaced with a lambda expression.
         */
        #region Technique-Dependent Methods
        /// <summary>
        /// This is an abstract function that is overridden by the class(es) that contain
        /// the task code.  It is organized as an interated function that performs the task
        /// on the generically-typed inputs, creates the generically-typed outputs, and
        /// provides reporting as it iterates.  The output must be a list, or the structure
        /// must support a Concat method and a List constructor method.
        /// </summary>
        /// <param name="packet"></param>
        public abstract void Task(object packet);        
        #endregion
    }
}
