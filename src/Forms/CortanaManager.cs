/*
 * Watches the Windows Application event log, and when the speech runtime logs a wake-word
 * detection, it notifies the core service with a CortanaMessage carrying the entry's timestamp.
 * Initialize starts the watch; Dispose stops it and releases the log.
 */
using System;
using System.Diagnostics;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;
using Alexa.Logging;

namespace Alexa.DesktopExtension.Forms
{
    public class CortanaManager : IDisposable
    {
        #region Constants

        private const string CORTANA_DETECTED_MESSAGE = "Voice Activation Event: Detected 'Hey Cortana'";
        private const string CORTANA_EVENT_SOURCE = "SpeechRuntime";

        #endregion

        #region Fields

        private static readonly IAlexaServiceLogger LOG = AlexaServiceLogger.GetInstance();

        private readonly ICoreClient coreClient;

        private readonly EventLog eventLog = new EventLog("Application");

        #endregion

        #region Constructors

        public CortanaManager(ICoreClient coreClient)
        {
            this.coreClient = coreClient;
        }

        #endregion

        #region Methods

        public void Initialize()
        {
            // EntryWritten fires only once EnableRaisingEvents is true, so nothing is reported
            // before Initialize.
            eventLog.EnableRaisingEvents = true;
            eventLog.EntryWritten += OnEventLogEntryWritten;
        }

        private void OnEventLogEntryWritten(object source, EntryWrittenEventArgs args)
        {
            EventLogEntry entry = args.Entry;

            // Calling Equals on the constant with a null Source returns false, so entries without
            // a source are skipped; the null-conditional on Message does the same for missing
            // text.
            if (CORTANA_EVENT_SOURCE.Equals(entry?.Source))
            {
                if (entry?.Message?.Contains(CORTANA_DETECTED_MESSAGE) ?? false)
                {
                    LOG.Info("Detected Cortana activation.");

                    // The returned task is not awaited, so the handler neither waits for nor
                    // inspects the core's response.
                    coreClient.SendAsync<CortanaMessage, CortanaResponse>(new CortanaMessage(entry.TimeGenerated));
                }
            }
        }

        public void Dispose()
        {
            eventLog.EntryWritten -= OnEventLogEntryWritten;
            eventLog.EnableRaisingEvents = false;
            eventLog.Dispose();
        }

        #endregion
    }
}
