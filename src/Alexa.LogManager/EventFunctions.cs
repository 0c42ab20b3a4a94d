/*
 * Groups integer constants that serve as event ids for recorded user actions and stated
 * expectations, nested in EventId so callers write EventFunctions.EventId and the name. The ids
 * run from 6 to 18 as one sequence that interleaves Record and Expect kinds, each number used
 * once, so a new id needs a number not yet taken.
 */
namespace Alexa.LogManager
{
    public static class EventFunctions
    {
        /// <summary>
        /// Ids of the recording and expectation events that <see cref="Alexa.Logging.AlexaAppLogger"/> writes.
        /// </summary>
        public static class EventId
        {
            public const int RecordKeydown = 6;
            public const int RecordControlClick = 7;
            public const int RecordUtterance = 8;
            public const int RecordControlFocus = 9;
            public const int RecordRecordingStart = 10;
            public const int RecordRecordingStop = 11;
            public const int ExpectAlexaStateChange = 12;
            public const int ExpectDirectiveReceived = 13;
            public const int ExpectSpeechRecognizerStateChange = 14;
            public const int RecordInteractionStateChange = 15;
            public const int ExpectSpeechMarkup = 16;
            public const int RecordWakeWordInteraction = 17;
            public const int ExpectSmartHomeResponse = 18;
        }
    }
}
