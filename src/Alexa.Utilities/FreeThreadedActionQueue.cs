using System;
using System.Collections.Generic;
using System.Threading;

namespace Alexa.Utilities
{
    /// <summary>
    /// Provides an asynchronous method invocation queue
    /// </summary>
    public class FreeThreadedActionQueue : IActionQueue
    {
        private static readonly Logging.IAlexaAppLogger LOG = Logging.AlexaAppLogger.GetInstance();
        /// <summary>
        /// The head item stays in the queue while its action runs and is removed only afterwards.
        /// </summary>
        private class Item
        {
            public int Id;

            public object Param;

            public Action<object> Action;
            public string Name;
        }        

        private readonly string name;
        private int itemId = 0;
        private readonly object queueSync = new object();
        /// <summary>
        /// PendingCount includes the item currently running.
        /// </summary>
        private Queue<Item> queuedRequests = new Queue<Item>();

        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="name">Name of the action queue</param>
        public FreeThreadedActionQueue(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Gets the number of items which have not completed yet
        /// </summary>
        public int PendingCount
        {
            get
            {
                int result = 0;
                lock( queueSync )
                {
                    result = queuedRequests.Count;
                }
                return result;
            }
        }

        /// <summary>
        /// Add a new item to the queue.
        /// </summary>
        /// <param name="action">Action will be invoked on a background thread when the item is dequeued.</param>
        /// <param name="param">The state object which will be passed to the action.</param>
        /// <param name="name">Name of the queue action. Used for logging.</param>
        /// <param name="options">Info option logs pend, begin, end. Debug option logs pend, begin, end operation in Debug level</param>
        public void PostItem( Action<object> action, object param, string name, QueueTraceOptions options = QueueTraceOptions.PostBeginDebugEnd )
        {
            // Ids start at 1 and are unique across threads until int.MaxValue wraps to negative.
            var item = new Item() { Id = Interlocked.Increment( ref itemId ), Action = action, Param = param, Name = name };

            void ProcessQueuedItem(object state)
            {
                Item itemToProcess = null;
                lock (queueSync)
                {
                    if (queuedRequests.Count > 0)
                    {
                        // Peek, not Dequeue: leaving the head in place keeps Count at 1 or more,
                        // so a concurrent PostItem starts no second worker. Actions therefore run
                        // one at a time in FIFO order.
                        itemToProcess = queuedRequests.Peek();
                    }
                }

                if (itemToProcess != null)
                {
                    var logParams = Alexa.Logging.AlexaLogger.Args(this.name, itemToProcess.Name, itemToProcess.Id);
                    LogAction( options, QueueTraceOptions.Begin, QueueTraceOptions.BeginDebug, "[B]/{0}/{1}/{2}", logParams );

                    try
                    {
                        // Exceptions are logged and swallowed so that the remaining items still
                        // run.
                        itemToProcess.Action(itemToProcess.Param);                                
                    }
                    catch (Exception ex)
                    {
                        LOG.Error(ex, "Process Exception");
                    }

                    LogAction(options, QueueTraceOptions.End, QueueTraceOptions.EndDebug, "[E]/{0}/{1}/{2}", logParams );
                    // Dequeue and rescheduling share the lock with Enqueue. A post either sees the
                    // running head or is picked up by this check.
                    lock (queueSync)
                    {
                        queuedRequests.Dequeue();
                        if (queuedRequests.Count > 0)
                        {
                            ThreadPool.QueueUserWorkItem(ProcessQueuedItem);
                        }
                    }
                }
            }

            lock (queueSync)
            {
                // Logging inside the lock keeps post log lines in queue order.
                LogAction( options, QueueTraceOptions.Post, QueueTraceOptions.PostDebug, "[P]/{0}/{1}/{2}", Alexa.Logging.AlexaLogger.Args(this.name, item.Name, item.Id) );
                queuedRequests.Enqueue(item);
                // A count of 1 means the queue was idle, so this post starts the worker. Otherwise
                // the running worker schedules it.
                if (queuedRequests.Count == 1)
                {
                    ThreadPool.QueueUserWorkItem(ProcessQueuedItem);
                }
            }
        }
       
        private void LogAction(QueueTraceOptions inputOptions, QueueTraceOptions optionInfo, QueueTraceOptions optionDebug, string template, object[] logParams)
        {
            // Info wins when both flags are set. A flag counts only if all of its bits are
            // present.
            if((inputOptions & optionInfo) == optionInfo)            
            {
                LOG.Info( template, logParams );   
            }
            else if ( (inputOptions & optionDebug) == optionDebug )
            {
                LOG.Debug( template, logParams );
            }
        }
    }
}
