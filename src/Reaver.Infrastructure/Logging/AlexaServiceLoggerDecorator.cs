/*
 * Pairs a service logger with a file path by passing both to AlexaLoggerDecorator, adding no
 * members.
 */
using Alexa.Logging;

namespace Reaver.Infrastructure.Logging
{
    public class AlexaServiceLoggerDecorator : AlexaLoggerDecorator, IAlexaServiceLogger
    {
        public AlexaServiceLoggerDecorator(IAlexaServiceLogger alexaLogger, string filePath)
            : base(alexaLogger, filePath)
        {
        }
    }
}
