/*
 * Moves events written to the app's EventSource into NLog. An InternalEventListener stamps each
 * event with the UTC time and queues it. After StartListening, one long-running task drains that
 * queue and sends each event down one of two paths. Recording and Expectation task events go to
 * the "recording" logger, and only while the permissions manager allows recording. All other
 * events become a formatted line that is added to the memory buffer and then logged under a logger
 * named after the event's file-name payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Alexa.LogManager;
using NLog;
using ReaverUWP.Utilities;

namespace Alexa.LogManager
{
    /// <summary>
    ///  Listens for internal trace messages and writes them to the logs.
    /// </summary>
    public class EtwToLogListener
    {
        private static readonly NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set from outside the constructor. While it is null, every recording and expectation
        /// event is dropped.
        /// </summary>
        public IAppCapabilityPermissionsManager AppCapabilityPermissionsManager { get; set; }
        /// <summary>
        /// A separate named logger, so the NLog configuration can send recording lines to a target
        /// of their own.
        /// </summary>
        private static readonly NLog.Logger recordLog = NLog.LogManager.GetLogger( "recording" );

        /// <summary>
        /// Prefix for the records log entry
        /// </summary>
        public const string RecordingPrefix = "[Record]";

        private const EventTask RecordingTask = Alexa.Logging.AlexaAppLogger.Tasks.Recording;
        private const EventTask ExpectationTask = Alexa.Logging.AlexaAppLogger.Tasks.Expectation;
        /// <summary>
        /// An expectation event with this id is accepted with no log line and no "unrecognized"
        /// warning.
        /// </summary>
        private const int UNLOGGED_EXPECTATION_EVENT_ID = 19;

        private readonly ILogMemoryBuffer memoryBuffer;

        /// <summary>
        /// Starts as an empty queue that nothing fills. StartListening replaces it with the
        /// listener's queue, so from then on the producer and the consumer share one collection.
        /// </summary>
        private BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>> eventsQueue = new BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>>();
        /// <summary>
        /// Static, so the static OnUnhandledException can reach it. Every StartListening call, on
        /// any instance, overwrites it.
        /// </summary>
        private static Task processingTask;
        /// <summary>
        /// Verbose events are dropped once more than 10,000 entries are pending. Events at other
        /// levels are always queued.
        /// </summary>
        private const int MAXIMUM_VERBOSE_LOG_ENTRIES = 10000; // Limit max live verbose log entries to prevent memory blow up
        public EtwToLogListener(ILogMemoryBuffer memoryBuffer)
        {
            this.memoryBuffer = memoryBuffer;
        }

        /// <summary>
        /// Listen for events using an EventListener.
        /// </summary>
        public void StartListening()
        {
            try
            {
                LOG.Info( "Running unelevated. Current time: {0}", Alexa.Logging.AlexaLogger.Args( DateTime.UtcNow.ToString( "yyyy-MM-dd HH:mm:ss.fff" ) ));
                // The queue must be assigned before the task starts, because ProcessQueuedEvents
                // reads eventsQueue as soon as it runs.
                eventsQueue = ListenViaInternalListener();
                // LongRunning is used because the loop blocks in Take for the life of the queue
                // and would otherwise hold a pool thread.
                processingTask = Task.Factory.StartNew( ProcessQueuedEvents, TaskCreationOptions.LongRunning );
            }
            catch ( Exception e )
            {
                LOG.Error( e, "Failed to start log listener." );
            }
        }

        public static void OnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            LOG.Error((Exception) unhandledExceptionEventArgs.ExceptionObject, "Unhandled exception. Terminating: {0}", Alexa.Logging.AlexaLogger.Args( unhandledExceptionEventArgs.IsTerminating ));
            // Blocks the reporting thread on the consumer task, if one was started.
            processingTask?.Wait();
        }

        private BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>> ListenViaInternalListener()
        {
            try
            {
                // Enabling at LogAlways turns on every level from the app's source. The listener's
                // OnEventWritten then fills the queue returned below.
                var internalEventListener = new InternalEventListener();

                // Enable listening to the AlexaAppLogSource
                internalEventListener.EnableEvents( Alexa.Logging.AlexaAppLogger.GetRawInstance(), EventLevel.LogAlways );
                return internalEventListener.GetEventQueue();
            }
            catch (Exception e)
            {
                LOG.Error( e, "Failed to enable internal ETW trace listener" );
            }

            // On failure, an empty queue with no producer is returned, so the consumer still has a
            // collection to block on.
            return new BlockingCollection<Tuple<DateTime, EventWrittenEventArgs>>();
        }

        private IEnumerable<MethodInfo> GetEtwEventMethods<TEventSource>()
        {
            return typeof( TEventSource ).GetMethods().Where( MethodHasEventAttribute );
        }

        private bool MethodHasEventAttribute( MethodInfo methodInfo )
        {
            return methodInfo.GetCustomAttributes( typeof( EventAttribute ), false ).Length > 0;
        }

        private void ProcessQueuedEvents()
        {
            // IsCompleted is true only after the queue is marked complete and is also empty. Until
            // then, Take waits for the next entry.
            while ( !eventsQueue.IsCompleted )
            {
                Tuple<DateTime, EventWrittenEventArgs> entry = null;
                try
                {
                    // entry stays null if Take itself throws, which is why the error path below
                    // uses null-conditional access.
                    entry = eventsQueue.Take();
                    ProcessEvent( entry.Item2, entry.Item1 );
                }
                catch (Exception e)
                {
                    LOG.Error( e, "Processing log event ({0}) failed. Error: {1}.", entry?.Item2.EventId.ToString(), e.ToString());
                    // The count is nullable. When entry is null, the comparison with 0 is false
                    // and no payload is printed.
                    var payloadLength = entry?.Item2?.Payload.Count;
                    if ( payloadLength > 0 )
                    {
                        string firstPayload = entry.Item2.Payload[0].ToString();
                        LOG.Error( "First payload: {0}", firstPayload );
                    }
                }
            }
        }

        private bool AppRecordingAllowed()
        {
            // With no manager set, recording is treated as not allowed.
            return AppCapabilityPermissionsManager?.AppRecordingAllowed ?? false;
        }

        private void ProcessRecordingEvent(EventWrittenEventArgs eventWrittenEventArgs, string timestamp)
        {
            // The permission is checked on every event, so a change takes effect from the next
            // queued event.
            if (!AppRecordingAllowed())
            {
                return;
            }
            // For example, a timestamp ts gives the prefix "[Record][ts]", which is placed
            // directly before the message text.
            var logPrefix = $"{RecordingPrefix}[{timestamp}]";
            // Payload positions depend on the event id. A RecordKeydown with payload (13, True)
            // logs "[Record][ts]Keydown: 13 | Status: True".
            switch (eventWrittenEventArgs.EventId)
            {
                case EventFunctions.EventId.RecordKeydown:
                    var keycode = eventWrittenEventArgs.Payload[0];
                    var handled = eventWrittenEventArgs.Payload[1];
                    recordLog.Debug($"{logPrefix}Keydown: {keycode} | Status: {handled}");
                    break;
                case EventFunctions.EventId.RecordControlClick:
                    var elemName = eventWrittenEventArgs.Payload[0];
                    recordLog.Debug($"{logPrefix}Control clicked: {elemName}");
                    break;
                case EventFunctions.EventId.RecordUtterance:
                    var utteranceText = eventWrittenEventArgs.Payload[0];
                    recordLog.Debug($"{logPrefix}Utterance recorded: {utteranceText}");
                    break;
                // This event carries no payload fields that are read.
                case EventFunctions.EventId.RecordWakeWordInteraction:                    
                    recordLog.Debug($"{logPrefix}WakeWord Detected");
                    break;
                case EventFunctions.EventId.RecordControlFocus:
                    var control = eventWrittenEventArgs.Payload[0];
                    var status = eventWrittenEventArgs.Payload[1];
                    recordLog.Debug($"{logPrefix}Control focused: {control} | Focused: {status}");
                    break;
                // Recording start, recording stop and state changes are logged at Info. The other
                // recording events use Debug.
                case EventFunctions.EventId.RecordRecordingStart:
                    var recordingStartInitiator = eventWrittenEventArgs.Payload[0];
                    recordLog.Info($"{logPrefix}Recording started: {recordingStartInitiator}");
                    break;
                case EventFunctions.EventId.RecordRecordingStop:
                    var recordingStopInitiator = eventWrittenEventArgs.Payload[0];
                    recordLog.Info($"{logPrefix}Recording stopped: {recordingStopInitiator}");
                    break;
                case EventFunctions.EventId.RecordInteractionStateChange:
                    var stateChange = eventWrittenEventArgs.Payload[0];
                    recordLog.Info($"{logPrefix}{stateChange}");
                    break;
                default:
                    // Unknown ids are warned about without the [Record] prefix.
                    recordLog.Warn( $"Unrecognized recording event {eventWrittenEventArgs.EventId}");
                    break;
            }
        }

        private void ProcessExpectationEvent(EventWrittenEventArgs eventWrittenEventArgs, string timestamp)
        {
            if (!AppRecordingAllowed())
            {
                return;
            }
            var logPrefix = $"{RecordingPrefix}[{timestamp}]";

            // Expectation events reuse the recording prefix and permission check. Directive
            // received reads four payload fields; the other cases read one or two.
            switch (eventWrittenEventArgs.EventId)
            {
                case EventFunctions.EventId.ExpectSpeechRecognizerStateChange:
                    var speechRecognizerOldState = eventWrittenEventArgs.Payload[0];
                    var speechRecognizerNewState = eventWrittenEventArgs.Payload[1];
                    recordLog.Info($"{logPrefix}SpeechRecognizer state changed: [{speechRecognizerOldState}]=>[{speechRecognizerNewState}]");
                    break;
                case EventFunctions.EventId.ExpectAlexaStateChange:
                    var alexaOldState = eventWrittenEventArgs.Payload[0];
                    var alexaNewState = eventWrittenEventArgs.Payload[1];
                    recordLog.Info($"{logPrefix}Alexa state changed: [{alexaOldState}]=>[{alexaNewState}]");
                    break;
                case EventFunctions.EventId.ExpectDirectiveReceived:
                    var directiveNamespace = eventWrittenEventArgs.Payload[0];
                    var directiveName = eventWrittenEventArgs.Payload[1];
                    var directiveMessageId = eventWrittenEventArgs.Payload[2];
                    var directiveDialogRequestId = eventWrittenEventArgs.Payload[3];
                    recordLog.Info($"{logPrefix}Directive received: {directiveNamespace}.{directiveName} MessageId: {directiveMessageId} DialogRequestId: {directiveDialogRequestId}");
                    break;
                case EventFunctions.EventId.ExpectSpeechMarkup:
                    var ssml = eventWrittenEventArgs.Payload[0];
                    recordLog.Debug($"{logPrefix}Speech Markup Received: [SSML]{ssml}");
                    break;
                case EventFunctions.EventId.ExpectSmartHomeResponse:
                    var smartHomeAction = eventWrittenEventArgs.Payload[0];
                    var smartHomeSceneResponse = eventWrittenEventArgs.Payload[1];
                    recordLog.Debug($"{logPrefix}SmartHome Response Received: [{smartHomeAction}] {smartHomeSceneResponse}");
                    break;
                case UNLOGGED_EXPECTATION_EVENT_ID:
                    break;
                default:
                    recordLog.Warn($"Unrecognized expectation event {eventWrittenEventArgs.EventId}");
                    break;
            }
        }

        private void ProcessEvent( EventWrittenEventArgs eventWrittenEventArgs, DateTime timestamp )
        {
            // The colons are escaped so they stay literal. An event queued at 13:05:09.042 renders
            // as "<date> 13:05:09.042-UTC". The time is when the event was queued, not when it is
            // processed.
            var timestampStr = string.Format( "{0:yyyy-MM-dd HH\\:mm\\:ss.fff}-UTC", timestamp );
            // Recording and expectation events return here, so they never reach the memory buffer
            // or the file-named loggers.
            if ( eventWrittenEventArgs.Task == RecordingTask )
            {
                ProcessRecordingEvent(eventWrittenEventArgs, timestampStr);
                return;
            }
            if (eventWrittenEventArgs.Task == ExpectationTask )
            {
                ProcessExpectationEvent( eventWrittenEventArgs, timestampStr );
                return;
            }


            // Generic events carry the message at payload 0, the method at 1 and the file at 2. A
            // payload with fewer than three items throws, and ProcessQueuedEvents logs that
            // failure.
            var fileName = eventWrittenEventArgs.Payload[2]?.ToString();
            string methodName = eventWrittenEventArgs.Payload[1]?.ToString();
            if ( string.IsNullOrEmpty( methodName ) )
            {
                methodName = "_";
            }

            // The logger is named after the source file, or "[Unknown]" when the file payload is
            // null.
            var logger = NLog.LogManager.GetLogger( fileName ?? "[Unknown]" );

            string logMessage;
            // The activity id appears only when one is set. For example: "[ts]
            // [4321-Connect][id]|Informational|Foo.cs|text".
            if ( eventWrittenEventArgs.ActivityId != Guid.Empty )
            {
                logMessage = string.Format( "[{0}] [{1}-{2}][{3}]|{4}|{5}|{6}", timestampStr, Process.GetCurrentProcess().Id, methodName, eventWrittenEventArgs.ActivityId, eventWrittenEventArgs.Level, fileName, eventWrittenEventArgs.Payload[0] );
            }
            else
            {
                logMessage = string.Format( "[{0}] [{1}-{2}]|{3}|{4}|{5}", timestampStr, Process.GetCurrentProcess().Id, methodName, eventWrittenEventArgs.Level, fileName, eventWrittenEventArgs.Payload[0] );
            }
            // The buffer receives every generic line before level routing, whatever NLog's own
            // filters later keep.
            memoryBuffer.Add(logMessage);
            
            switch ( eventWrittenEventArgs.Level )
            {
                // Verbose events on the Debug channel log at Debug. Other verbose events log at
                // Trace.
                case EventLevel.Verbose:
                    if ( eventWrittenEventArgs.Channel == EventChannel.Debug )
                    {
                        logger.Debug( logMessage );
                    }
                    else
                    {
                        logger.Trace( logMessage );
                    }
                    break;
                case EventLevel.Informational:
                    logger.Info( logMessage );
                    break;
                case EventLevel.Warning:
                    logger.Warn( logMessage );
                    break;
                case EventLevel.Critical:
                case EventLevel.Error:
                    logger.Error( logMessage );
                    break;
                // LogAlways and any other level not listed here are logged at Debug.
                default:
                    logger.Debug( logMessage );
                    break;
            }
        }

        /// <summary>
        /// Add the event to the queue for later processing
        /// </summary>
        /// <param name="eventWrittenEventArgs"></param>
        internal void EventListenerOnEventWritten( EventWrittenEventArgs eventWrittenEventArgs )
        {
            try
            {
                // Applies the same verbose cap and timestamping as InternalEventListener, on
                // whichever queue is current.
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

    }
}
