using System;
using System.Threading;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// A unit of work for a QueueThread: the thread calls DoTask, keeps the first exception it
    /// throws on the task, then signals WaitForCompletion.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Names the task's client in logging.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Set by the queue thread once DoTask has returned or thrown, or by Dispose when it drops
        /// the task.
        /// </summary>
        public ManualResetEvent WaitForCompletion { get; } = new ManualResetEvent(false);

        /// <summary>
        /// True when DoTask threw; CallbackException then holds the exception.
        /// </summary>
        public bool IsCallbackException { get; set; }

        public Exception CallbackException { get; set; }

        /// <summary>
        /// Does the work on the queue thread.
        /// </summary>
        public abstract void DoTask();
    }
}
