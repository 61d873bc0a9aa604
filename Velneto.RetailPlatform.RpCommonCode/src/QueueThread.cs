using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Base class for a thread designed to process tasks added to a queue.
    /// </summary>
    public class QueueThread : IDisposable
    {
        #region Private Members

        /// <summary>
        /// The thread to work on task.
        /// </summary>
        private Thread _workThread;

        /// <summary>
        /// Queue of tasks to perform.
        /// </summary>
        private Queue<Task> _taskQueue = new Queue<Task>();


        #endregion

        #region Protected Members

        /// <summary>
        /// Defines the protected _isDisposed variable and initializes it from false.
        /// </summary>
        protected bool _isDisposed = false;

        /// <summary>
        /// The name of the thread. This is used in logging.
        /// </summary>
        protected string _threadName = null;

        /// <summary>
        /// Used to signal the work thread if there's nothing to do, so it can be shut down gracefully.
        /// </summary>
        protected AutoResetEvent _waitNextTask = new AutoResetEvent(false);

        /// <summary>
        /// Used to control whether the _taskThread will process another task.
        /// </summary>
        protected bool _keepProcessing = true;


        /// <summary>
        /// The priority of the processing thread.
        /// </summary>
        protected ThreadPriority _priority = ThreadPriority.Normal;

        #endregion
        #region Constructor and Destructor

        /// <summary>
        /// Defines the public QueueThread constructor.
        /// </summary>
        public QueueThread() 
        {
            // The worker starts here, before any derived constructor body runs, so an override of
            // CreateThread cannot rely on derived fields being set.
            CreateThread();
        }

        /// <summary>
        /// Defines the public QueueThread constructor with a specified thread name (used in logging).
        /// </summary>
        /// <param name="name">a string containing the thread name</param>
        public QueueThread(string name)
        {
            CreateThread();
            // Thread.Name can be given only once, so once a name is set here, a later set through
            // ThreadName throws InvalidOperationException.
            _workThread.Name = name;
        }

        /// <summary>
        /// Defines the protected destructor for the QueueThread class, since the class needs to be inherited.
        /// </summary>
        ~QueueThread()
        {
            Dispose(false);
        }

        #endregion
        #region Methods
        /// <summary>
        /// Disposes any allocated resources (such as the work thread).
        /// </summary>
        /// <param name="disposing">indicates whether the resources should be disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Set before anything else, so a second Dispose call or the finalizer does
                // nothing.
                _isDisposed = true;
                // The finalizer passes false and touches no other objects, since they may already
                // have been finalized.
                if (disposing)
                {
                    // Clearing under the same lock the worker dequeues with means no queued task
                    // starts after this point.
                    lock (_taskQueue)
                    {
                        _keepProcessing = false;
                        // A caller may wait in AddTaskAndWait on a task that will now never run.
                        foreach (Task task in _taskQueue)
                        {
                            task.WaitForCompletion.Set();
                        }
                        _taskQueue.Clear();
                    }
                    // Wakes a worker blocked in WaitOne so it can see _keepProcessing is false and
                    // leave its loop.
                    _waitNextTask.Set();

                    //Wait for the work thread to finish
                    for (int retryCount = 0; retryCount < 10; retryCount++)
                    {
                        // Polls up to 10 times at 100 ms, so a running task gets about one second
                        // to finish before Abort.
                        if (!_workThread.IsAlive) break;
                        Thread.Sleep(100);
                    }

                    // Abort raises ThreadAbortException in the worker. Any exception from Abort
                    // itself is swallowed so Dispose always completes.
                    try
                    {
                        if (_workThread.IsAlive)
                        {
                            _workThread.Abort();
                        }
                    }
                    catch
                    {
                    }
                    _waitNextTask.Close();
                    _workThread = null;
                }
            }
        }

        /// <summary>
        /// Executes the thread that handles working the queues
        /// </summary>
        private void StartWorking()
        {
            Task currentTask = null;

            while (_keepProcessing)
            {
                lock (_taskQueue)
                {
                    if (_taskQueue.Count > 0)
                        currentTask = _taskQueue.Dequeue();
                }

                // Waits only when nothing was dequeued. The AutoResetEvent stays set after an
                // AddTask that ran in between, so that task is not missed. Several adds may leave
                // one signal, but the loop drains the queue before waiting again.
                if (currentTask == null)
                    _waitNextTask.WaitOne();

                if (currentTask != null)
                {
                    try
                    {
                        currentTask.DoTask();
                    }
                    catch (Exception ex)
                    {
                        // Keeps an exception the task already recorded, so only the first one is
                        // reported.
                        if (!currentTask.IsCallbackException)
                        {
                            currentTask.IsCallbackException = true;
                            currentTask.CallbackException = ex;
                        }
                    }
                    finally
                    {
                        // Signalled after success, failure or an abort by Dispose, so AddTaskAndWait
                        // returns either way.
                        currentTask.WaitForCompletion.Set();
                    }
                    currentTask = null; // re-initialize
                }

            }

        }

        /// <summary>
        /// Creates the thread that handles the queue and starts it.
        /// This method can be overridden by derived classes to create other types of threads.
        /// </summary>
        protected virtual void CreateThread()
        {
            _workThread = new Thread(StartWorking);
            // A background thread does not keep the process alive at exit.
            _workThread.IsBackground = true;
            _workThread.Start();
        }

        #endregion


        #region Properties
        /// <summary>
        /// Provides public access to the ThreadId (which is a System.Thread.Thread.ManagedThreadId property).
        /// </summary>
        public int ThreadID
        { get { return _workThread.ManagedThreadId; } }

        /// <summary>
        /// Provides public access to the ThreadName (which is a System.Thread.Thread.Name property). 
        /// </summary>
        public string ThreadName
        {
            get { return _workThread.Name; }
            set { _workThread.Name = value; }
        }

        #endregion
        #region IDisposable Members

        /// <summary>
        /// Adds a task (a subclass of the RpCommonCode.Task class) to the queue for asynchronous processing. 
        /// </summary>
        /// <param name="t">the task to process</param>
        /// <returns>whether the task was successfully added</returns>
        public virtual bool AddTask(Task t)
        {
            lock (_taskQueue)
            {
                // Refuses new work once Dispose has begun; checked under the lock Dispose clears
                // the queue with, so no task is queued after that.
                if (!_keepProcessing) return false;

                _taskQueue.Enqueue(t);
                System.Console.WriteLine("Task {0} added to queue. {1} tasks in queue.", t.ClientId, _taskQueue.Count);
            }

            // Signalled after the lock is released, so the woken worker can take the lock at once.
            _waitNextTask.Set();
            return true;
        }

        /// <summary>
        /// Adds the task (with AddTask) and waits for the task to finish before returning. This is needed by certain
        /// external applications that need synchronous execution of RpCommonCode.Task classes.
        /// </summary>
        /// <param name="t">the task to process</param>
        /// <returns>whether the task was successfully added to the queue</returns>
        public virtual bool AddTaskAndWait(Task t)
        {
            bool ret = AddTask(t);
            // Blocks on the task's own event, which the worker sets after DoTask returns or
            // throws, and Dispose sets for a task it drops. A refused task is not waited for.
            if (ret)
                t.WaitForCompletion.WaitOne();
            return ret;
        }

        /// <summary>
        /// Calls the protected method Dispose with a true parameter in order to dispose any used resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
