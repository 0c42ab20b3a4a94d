/*
 * Hosts the core client's request loop. Run hands the registered message handlers to the client,
 * connects, and then blocks the calling thread on an event until Dispose signals it. Dispose
 * releases that wait and disposes the client, so calling it from another thread is what ends Run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alexa.Logging;
using Reaver.Core.Interface;

namespace Alexa.DesktopExtension
{
    public sealed class Facade : IDisposable
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();
       
        private ReconnectingCoreClient coreClient;
        private readonly IEnumerable<ICoreMessageHandler> coreMessageHandlers;

        /// <summary>
        /// Created unsignaled, so WaitOne in Run blocks until Dispose calls Set.
        /// </summary>
        private AutoResetEvent resetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Creates the facade over the core client and its message handlers.
        /// </summary>
        /// <param name="coreClient"></param>
        /// <param name="coreMessageHandlers"></param>
        public Facade(ReconnectingCoreClient coreClient,
            IEnumerable<ICoreMessageHandler> coreMessageHandlers)
        {
            this.coreClient = coreClient;
            this.coreMessageHandlers = coreMessageHandlers;
        }
        #region IDisposable

        public void Run()
        {
            try
            {
                coreClient.InitializeRequestHandlers(coreMessageHandlers);

                // If Connect returns false, Run logs and returns without blocking and without
                // disposing the client.
                if (coreClient.Connect())
                {
                    Facade.LOG.Info("Waiting for incoming requests.");

                    // Stay running until shutdown event.
                    this.resetEvent.WaitOne();
                }
                else
                {
                    Facade.LOG.Error("Couldn't start Facade. Connection could not be established.");
                }
            }
            catch (Exception e)
            {
                Facade.LOG.Error(e, "Couldn't start Facade.");
                // A failure in setup or connecting disposes the facade here, which also disposes
                // the client.
                Dispose();
            }

        }

        public void Dispose()
        {

            LOG.Info("Disposing Facade.");
          
            this.resetEvent?.Set();
            this.resetEvent?.Dispose();
            // Nulling the fields makes a repeated Dispose skip these steps through the
            // null-conditional calls.
            this.resetEvent = null;

            this.coreClient?.Dispose();
            this.coreClient = null;
        }

        #endregion IDisposable
    }
}
