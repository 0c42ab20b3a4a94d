using System;

namespace Alexa.Utilities
{
    /// <summary>
    /// Abstract class for timers. Defines the common properties and functions.
    /// </summary>
    public abstract class AbstractTimer : IDisposable
    {
        public AbstractTimer()
        {
            // The hash code is used only as a label and is not guaranteed unique between timers.
            Name = GetHashCode().ToString();
        }

        public string Name { get; set; }

        /// <summary>
        /// Sets the thread pool used to process the timer callbacks. If not set, the callback is called directly on the timer thread.
        /// </summary>
        public IActionQueue Queue { get; set; }

        /// <summary>
        /// Gets or sets the timer interval.
        /// </summary>
        public TimeSpan Interval
        {
            get { return interval; }
            set
            {
                // Assigning the current value does nothing. A different value on a running timer
                // restarts its countdown from the new interval.
                if (interval != value)
                {
                    interval = value;
                    Change();
                }
            }
        }
        private TimeSpan interval;

        /// <summary>
        /// Gets or sets boolean, true if the interval will restart when interval elapses.
        /// </summary>
        public bool AutoReset
        {
            get { return autoReset; }
            set
            {
                if (autoReset != value)
                {
                    autoReset = value;
                    Change();
                }
            }
        }
        private bool autoReset;

        public bool EnableVerboseLogging { get; set; }

        /// <summary>
        /// Private method to change the timer's call back interval.
        /// </summary>
        private void Change()
        {
            // Before Start, timer is null and the setters only store the values. With AutoReset
            // false the period is infinite, so the timer fires once.
            timer?.Change(Interval, AutoReset ? Interval : System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Start the timer.
        /// </summary>
        /// <param name="callback">Call back to be invoked when the timer expires.</param>
        /// <param name="state">State object to be passed to the callback.</param>
        protected void Start(System.Threading.TimerCallback callback, object state)
        {
            // A second Start replaces the running timer instead of leaving both firing.
            Stop();

            // Interval defaults to zero, so starting without setting it fires at once. A zero
            // period also counts as non-periodic, so even with AutoReset true it fires only once.
            timer = new System.Threading.Timer( ( statei ) =>
            {
                // Queue is read on each tick, so setting it after Start takes effect from the next
                // tick.
                if ( Queue != null )
                {
                    Queue.PostItem( ( c ) =>
                    {
                        callback( c );
                    }, statei, "Timer/" + Name );
                }
                else
                {
                    // Only the direct path writes this line. Posted callbacks carry "Timer/" +
                    // Name as their label instead.
                    if ( EnableVerboseLogging )
                    {
                        LOG.Debug( "[F]/Timer/" + Name );
                    }
                    callback( statei );
                }
            }, state, Interval, AutoReset ? Interval : System.Threading.Timeout.InfiniteTimeSpan );
        }

        /// <summary>
        /// Stop the timer
        /// </summary>
        public void Stop()
        {
            // Disposing a System.Threading.Timer does not wait for a callback already running, so
            // one may still finish after Stop returns.
            timer?.Dispose();
            timer = null;
        }

        /// <summary>
        /// Dispose the timer.
        /// </summary>
        public void Dispose()
        {
            // The field keeps the disposed timer. Setting Interval or AutoReset afterwards calls
            // Change on it, which throws ObjectDisposedException, whereas Stop clears the field.
            timer?.Dispose();
        }

        private System.Threading.Timer timer;
        private static readonly Logging.IAlexaAppLogger LOG = Logging.AlexaAppLogger.GetInstance();
    }

    /// <summary>
    /// Runs the callback in a seperate thread.
    /// </summary>
    public class BackgroundTimer : AbstractTimer, ITimer, IDisposable
    {
        /// <summary>
        /// Occurs when the Interval has elapsed.
        /// </summary>
        public event System.Action IntervalElapsed;

        /// <summary>
        /// Construction
        /// </summary>
        public BackgroundTimer(bool enableVerboseLogging = true)
        {
            // Verbose logging is on by default, so each tick run without a Queue writes a debug
            // line.
            this.EnableVerboseLogging = enableVerboseLogging;
        }

        /// <summary>
        /// Start the timer.
        /// </summary>
        public void Start()
        {
            Start(( o ) =>
            {
                // The event is read at each tick, so handlers added after Start are still called.
                IntervalElapsed?.Invoke();
            }, null);
        }
    }

    /// <summary>
    /// Runs the callback in a seperate thread.
    /// </summary>
    public class BackgroundTimer<T> : AbstractTimer, ITimer<T>, IDisposable
    {
        /// <summary>
        /// Occurs when the Interval has elapsed.
        /// </summary>
        public event Action<T> IntervalElapsed;

        /// <summary>
        /// Construction
        /// </summary>
        public BackgroundTimer( bool enableVerboseLogging = true )
        {
            this.EnableVerboseLogging = enableVerboseLogging;
        }

        /// <summary>
        /// Start the timer.
        /// </summary>
        /// <param name="state">State object to be passed to the handler when the timer elapses</param>
        public void Start( T state )
        {
            Start(( o ) =>
            {
                IntervalElapsed?.Invoke( ( T )o );
            }, state );
        }
    }
}
