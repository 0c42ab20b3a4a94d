/*
 * Keeps recent log lines in memory, using an NLog MemoryTarget's Logs list as storage. Enable
 * installs a MethodCallTarget at Trace level and above, so every NLog event is rendered as
 * "[level] message" and appended through Add. EtwToLogListener also calls Add directly. One
 * SemaphoreSlim guards every read and write. The list can grow past PreservedNumberOfTraces
 * between trims: a repeating timer trims it every FlushInterval, and LogSnapshot trims before
 * copying.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alexa.Utilities;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Alexa.LogManager
{
    public class LogMemoryBuffer : ILogMemoryBuffer
    {
        // Preserves 10,000 lines of logs
        private const int DEFAULT_PRESERVED_NUMBER_OF_TRACES = 10000;

        /// <summary>
        /// Read on every trim, so a change applies from the next timer tick or snapshot.
        /// </summary>
        public int PreservedNumberOfTraces { get; set; } = DEFAULT_PRESERVED_NUMBER_OF_TRACES;
        /// <summary>
        /// Read only once, by Enable during construction. Setting it later does not change the
        /// timer's interval.
        /// </summary>
        public TimeSpan FlushInterval { get; set; }= TimeSpan.FromSeconds( 30 );

        private readonly ITimer timer;

        private MemoryTarget memoryBufferTarget;
        /// <summary>
        /// A count of 1 makes it a mutual-exclusion lock. It is not re-entrant, so code that
        /// already holds it must call TrimInternal, not Trim.
        /// </summary>
        private SemaphoreSlim semaphoreSlim = new SemaphoreSlim( 1 );

        /// <summary>
        /// Returns total count of logs in the buffer
        /// </summary>
        public int Count
        {
            get
            {
                var result = 0;
                try
                {
                    semaphoreSlim.Wait();
                    // This can include lines past the preserved limit that the next trim has not
                    // removed yet.
                    result = memoryBufferTarget.Logs.Count;
                }
                finally
                {
                    semaphoreSlim.Release();
                }
                return result;
            }
        }

        /// <summary>
        /// Adds the given log to the memory buffer.
        /// </summary>
        /// <param name="msg"></param>
        public void Add(string msg)
        {
            try
            {
                semaphoreSlim.Wait();
                memoryBufferTarget.Logs.Add(msg);
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Returns a copy of the memory buffer.
        /// </summary>
        public IList<string> LogSnapshot
        {
            get
            {
                var copy = new List<string>();
                try
                {
                    semaphoreSlim.Wait();
                    // Trimming first means the copy holds at most PreservedNumberOfTraces lines,
                    // all of them the newest.
                    TrimInternal();
                    foreach (var log in memoryBufferTarget.Logs)
                    {
                        copy.Add(log);
                    }
                }
                finally
                {
                    semaphoreSlim.Release();
                }
                return copy;

            }
        }

        public LogMemoryBuffer(ITimer timer)
        {
            this.timer = timer;
            Enable();
        }

        /// <summary>
        /// Must be called with the semaphore held. It removes the oldest entries first: with 10,250
        /// lines and a limit of 10,000, the first 250 are dropped.
        /// </summary>
        private void TrimInternal()
        {
            if (memoryBufferTarget?.Logs != null)
            {
                while (memoryBufferTarget.Logs.Count > PreservedNumberOfTraces)
                {
                    memoryBufferTarget.Logs.RemoveAt( 0 ); // remove logs on top
                }
            }
        }

        /// <summary>
        /// The timer callback. Errors are swallowed so a failed trim does not surface on the
        /// timer's thread.
        /// </summary>
        private void Trim()
        {
            try
            {
                semaphoreSlim.Wait();
                TrimInternal();
            }
            catch
            {
                // ignored
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        private void Enable()
        {
            if (memoryBufferTarget == null)
            {
                // The MemoryTarget is used only for its Logs list and its layout; it is not
                // registered with NLog itself.
                memoryBufferTarget = new MemoryTarget
                {
                    Layout = new SimpleLayout("[${level}] ${message}")
                };
                // The timer is set up only once, the first time Enable runs, and it repeats
                // because AutoReset is true.
                timer.Interval = FlushInterval;
                timer.AutoReset = true ;
                timer.IntervalElapsed += Trim;
                timer.Start();
            }
            // NLog's lines go through Add, under the semaphore that guards snapshots and trims.
            SimpleConfigurator.ConfigureForTargetLogging( new MethodCallTarget( "memoryBuffer", ( logEvent, parameters ) => Add( memoryBufferTarget.Layout.Render( logEvent ) ) ), LogLevel.Trace );
        }

        /// <summary>
        /// Clears all logs from the memory buffer.
        /// </summary>
        public void Clear()
        {
            try
            {
                semaphoreSlim.Wait();
                memoryBufferTarget?.Logs.Clear();
            }
            finally
            {
                semaphoreSlim.Release();
            }

        }
    }
}
