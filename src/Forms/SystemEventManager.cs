/*
 * Forwards session switches reported by the background form, such as locks or logons, to the core
 * as a message carrying the reason's name. Initialize must be called to subscribe, and Dispose
 * removes the handler; each Initialize call adds one more subscription.
 */
using System;
using Alexa.Logging;
using Microsoft.Win32;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Reaver.Core.Interface.Responses;

namespace Alexa.DesktopExtension.Forms
{
    public class SystemEventManager : IDisposable
    {
        private readonly IBackgroundForm backgroundForm;

        private readonly ICoreClient coreClient;

        public SystemEventManager(IBackgroundForm backgroundForm, ICoreClient coreClient)
        {
            this.backgroundForm = backgroundForm;
            this.coreClient = coreClient;
        }

        public void Initialize()
        {
            LOG.Info("Started listening to session event.");
            backgroundForm.SessionSwitched += this.OnSessionSwitched;
        }

        /// <summary>
        /// Event handlers return void, so the send is awaited inside an async void method. The
        /// reason travels as its enum name, for example SessionLock. A null response is not logged.
        /// </summary>
        private async void OnSessionSwitched(SessionSwitchReason reason)
        {
            LOG.Debug("Detected session switch: {0}", AlexaLogger.Args(reason));

            SystemEventMessage systemEventMessage = new SystemEventMessage(reason.ToString());
            SystemEventMessageResponse response = await this.coreClient.SendAsync<SystemEventMessage, SystemEventMessageResponse>(systemEventMessage);
            if (response != null && !response.IsSuccessful)
            {
                LOG.Warn("App failed to handle session switch: {0}", AlexaLogger.Args(reason));
            }
        }

        public void Dispose()
        {
            LOG.Info("Disposing SystemEventManager.");
            backgroundForm.SessionSwitched -= this.OnSessionSwitched;
            LOG.Info("SystemEventManager disposed.");
        }

        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
    }
}
