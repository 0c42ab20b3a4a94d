/*
 * Locks the workstation through user32's LockWorkStation, notifies the core of the outcome with a
 * lock result message, and answers the request with a simple success or failure response.
 */
using System.Runtime.InteropServices;

using Alexa.Logging;

using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Handlers
{
    class LockScreenMessageHandler : CoreMessageHandler<LockScreenMessage>
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        private readonly ICoreClient coreClient;

        /// <summary>
        /// SetLastError = true makes the runtime keep the Win32 error code that Handle logs when
        /// the call fails.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LockWorkStation();

        public LockScreenMessageHandler(ICoreClient coreClient)
        {
            this.coreClient = coreClient;
        }

        public override CoreResponse Handle(LockScreenMessage message)
        {
            if (!LockWorkStation())
            {
                LockScreenResultMessage lockScreenResultMessage = new LockScreenResultMessage(false);
                // The result message is sent without awaiting, and it is sent before logging, so
                // the notification goes out even if logging throws.
                coreClient.SendAsync<LockScreenResultMessage, StatusResponse>(lockScreenResultMessage, withResponse: true);

                LOG.Error("Unable to lock the computer. Error code: [{0}].", AlexaLogger.Args(Marshal.GetLastWin32Error()));
                return new SimpleFailureResponse();
            }

            LockScreenResultMessage lockScreenResultMessageSucess = new LockScreenResultMessage(true);
            // Both branches send the same message type, differing only in the flag, before
            // returning their response.
            coreClient.SendAsync<LockScreenResultMessage, StatusResponse>(lockScreenResultMessageSucess, withResponse: true);

            LOG.Trace("The computer is locked.");
            return new SimpleSuccessResponse();
        }
    }
}
