using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alexa.Logging;

namespace Reaver.Infrastructure
{
    /// <summary>
    /// Runs queued tasks one at a time, in the order they were queued, on one dedicated thread.
    /// </summary>
    public class FifoTaskScheduler : TaskScheduler, IDisposable
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Indicates the maximum concurrency level this scheduler is able to support.
        /// </summary>
        private const int MAX_CONCURRENCY_LEVEL = 1;

        /// <summary>
        /// The single thread backing this scheduler.
        /// </summary>
        private readonly Thread workingThread;

        /// <summary>
        /// The queue of tasks to be executed.
        /// </summary>
        private readonly ConcurrentQueue<Task> tasks = new ConcurrentQueue<Task>();

        /// <summary>
        /// An event used to signal the thread that there is a new task available.
        /// </summary>
        private readonly AutoResetEvent signalThread = new AutoResetEvent(false);

        /// <summary>
        /// Indicates whether the scheduler's worker thread should stop.
        /// </summary>
        private volatile bool stopThread;

        /// <summary>
        /// Indicates whether this scheduler has been disposed.
        /// </summary>
        volatile bool disposed;

        private string name;


        /// <summary>
        /// Initializes a new instance of the FifoTaskScheduler.
        /// </summary>
        public FifoTaskScheduler(string name)
        {
            // The creating thread's name is preferred. The name parameter is used only when that
            // thread is unnamed.
            var threadName = Thread.CurrentThread.Name;
            if (string.IsNullOrEmpty(threadName))
                threadName = name;

            this.name = $"FifoTaskScheduler-WorkingThread-{threadName}";
            // A new Thread is a foreground thread by default, so the process cannot exit until
            // Dispose stops this worker.
            workingThread = new Thread(() => ThreadBody(new WeakReference(this), tasks, signalThread))
            {
                Name = this.name,
            };
            workingThread.Start();

            LOG.Info("Starting FifoScheduler: " + this.name);
        }

        /// <summary>
        /// Queues a task to the scheduler.
        /// </summary>
        /// <param name="task">The task to be queued.</param>
        protected sealed override void QueueTask(Task task)
        {
            // Dispose sets stopThread under the same lock: a task that passes the check is queued before the worker stops
            lock (tasks)
            {
                // Checked under the same lock that Dispose holds while setting stopThread. Every
                // task that passes the check is queued before the stop flag is set, and the worker
                // drains it before exiting.
                if (stopThread)
                {
                    const string EXCEPTION_MSG = "Attempted to submit work to disposed FifoScheduler: ";
                    LOG.Error(EXCEPTION_MSG + name);
                    throw new InvalidOperationException(EXCEPTION_MSG + name);
                }

                // Queue task for processing
                tasks.Enqueue(task);

                // Signal that there is a new task available
                signalThread.Set();
            }
        }

        /// <summary>
        /// The entry point for the thread backing this scheduler.
        /// </summary>
        /// <param name="schedulerWeakRef">A weak reference to the scheduler executing the tasks.</param>
        /// <param name="tasks">The queue of tasks to be executed.</param>
        /// <param name="startProcessSignal">The event signalled when new tasks are available.</param>
        private void ThreadBody(WeakReference schedulerWeakRef, ConcurrentQueue<Task> tasks, AutoResetEvent startProcessSignal)
        {
        // Loop until shutdown is requested
        while (true)
            {
                // The worker exits only when a stop is requested and the queue is empty. Tasks
                // queued before Dispose still run.
                if (stopThread && tasks.IsEmpty)
                {
                    LOG.Info("FifoTaskScheduler stopped; worker thread closing.");
                    return;
                }

                // An AutoResetEvent may absorb several Sets into one wake-up, so the inner loop
                // drains the whole queue each time.
                startProcessSignal.WaitOne();

                // Process all available items, maybe we get a few more task while we are cleaning up
                while (tasks.TryDequeue(out Task oldestTask))
                {
                    var sourceScheduler = schedulerWeakRef.Target as FifoTaskScheduler;
                    // TryExecuteTask runs the task on this thread and stores any exception in the
                    // task instead of throwing here.
                    sourceScheduler?.TryExecuteTask(oldestTask);
                }
            }
        }

        /// <summary>
        /// Tries to execute a task synchronously on the scheduler.
        /// </summary>
        /// <param name="task">The task to execute.</param>
        /// <param name="taskWasPreviouslyQueued">Whether the task was previously queued to a scheduler.</param>
        /// <returns>true if the task could be executed; otherwise, false.</returns>
        protected sealed override Boolean TryExecuteTaskInline(Task task, Boolean taskWasPreviouslyQueued)
        {
            // Tasks are never run inline, so every task runs on the worker thread. A task running
            // here that waits on another task queued to this scheduler blocks forever.
            return false;
        }

        /// <summary>
        /// Indicates the maximum concurrency level this scheduler is able to support.
        /// </summary>
        public sealed override Int32 MaximumConcurrencyLevel { get { return MAX_CONCURRENCY_LEVEL; } }

        /// <summary>
        /// Gets an enumerable of the tasks currently scheduled on this scheduler.
        /// </summary>
        /// <returns>An enumerable of the tasks currently scheduled.</returns>
        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            Boolean lockTaken = false;
            try
            {
                // Does not wait for the lock. If QueueTask or Dispose holds it, this throws
                // NotSupportedException instead of blocking.
                Monitor.TryEnter(tasks, ref lockTaken);
                if (lockTaken)
                {
                    return tasks.ToArray();
                }
                else
                {
                    String message = $"Tasks queue ({name}) could not be locked";
                    LOG.Error(message);
                    throw new NotSupportedException(message);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(tasks);
            }
        }

        public void Dispose()
        {
            LOG.Info("Disposing FifoTaskScheduler: " + name);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            LOG.Debug("Dispose called with value: {0}.", args: AlexaLogger.Args(disposing));
            if (disposed)
            {
                LOG.Debug("Dispose called but FifoTaskScheduler has already been disposed.");
                return;
            }
            if (disposing)
            {
                LOG.Debug("FifoTaskScheduler shutting down worker thread.");
                lock (tasks)
                {
                    // Setting the flag and the signal under the queue lock closes the gap with
                    // QueueTask. The Set wakes the worker so it rechecks the flag.
                    stopThread = true;
                    signalThread.Set();
                }

                LOG.Debug("FifoTaskScheduler joining with worker thread.");
                // Waits until every queued task has finished. Calling Dispose from a task on this
                // scheduler would wait on its own thread forever.
                workingThread.Join();
                // Disposed only after the join because the worker waits on this event until it
                // exits.
                signalThread.Dispose();
                LOG.Debug("FifoTaskScheduler worker thread joined and shut down; disposal complete.");
            }
            disposed = true;
            GC.KeepAlive(this);
        }
    }
}
