/*
 * Collects events from enabled EventSources into a blocking queue of (UTC time, event) pairs.
 * EtwToLogListener takes that queue through GetEventQueue and consumes it. Nothing here marks the
 * queue complete. Verbose events are dropped while more than 10,000 entries are pending, and
 * failures to enqueue are logged and swallowed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using NLog;

namespace Alexa.LogManager
{
    /// <summary>
    /// EventListener to listen to internal ETW log events
    /// </summary>
    internal class InternalEventListener : EventListener
    {
        private static Logger LOG = NLog.LogManager.GetCurrentClassLogger();

        private const int MAXIMUM_VERBOSE_LOG_ENTRIES = 10000; // Limit max live verbose log entries to prevent memory blow up

        protected override void OnEventSourceCreated( EventSource eventSource )
        {
            base.OnEventSourceCreated( eventSource );
        }

        private BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>> eventsQueue = new BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>>();

        protected override void OnEventWritten( EventWrittenEventArgs eventWrittenEventArgs )
        {
            try
            {
                // Example: with 10,001 pending entries, a Verbose event is dropped, but a Warning
                // is still queued.
                if ( eventWrittenEventArgs.Level == EventLevel.Verbose && eventsQueue.Count > MAXIMUM_VERBOSE_LOG_ENTRIES )
                {
                    return;
                }
                eventsQueue.Add( new Tuple<DateTime, EventWrittenEventArgs>( DateTime.UtcNow, eventWrittenEventArgs ) );
            }
            catch (Exception e)
            {
                LOG.Error( e, "Failed to add event to queue" );
            }
        }

        /// <summary>
        /// Returns the live collection itself, so the caller consumes the same entries this
        /// listener adds.
        /// </summary>
        internal BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>> GetEventQueue()
        {
            return eventsQueue;
        }
    }
}
