/*
 * Keeps an app service connection to a named service in the same package and exchanges typed
 * messages over it. Requests are packed into a ValueSet as a type name plus a serialized payload,
 * and replies are read back with types from the ICoreClient assembly. Connect opens with doubling
 * backoff and passes the connection to InitializeConnection, which subscribes to its events and
 * probes it with a test message whose success clears isReconnecting. SendAsync queues sends on its
 * own scheduler and, after a timeout, reconnects and resends once. Incoming requests are routed to
 * handlers registered by message type, and subclasses implement the reconnect hooks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Reaver.Core.Interface;
using Reaver.Infrastructure;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Alexa.Logging;

namespace Reaver.Core.Infrastructure
{
    public abstract partial class CoreClient : ICoreClient, IDisposable
    {
        private static readonly IAlexaAppLogger LOG = AlexaAppLogger.GetInstance();

        /// <summary>
        /// Upper bound in milliseconds for each blocking wait on a send; SendAsync can spend it
        /// twice around a reconnect.
        /// </summary>
        private const int SEND_MESSAGE_TIMEOUT_MS = 10000; // microsoft wants timeout to be <100s and retry logic to take <20s
        /// <summary>
        /// WaitForSuccessfulReconnect polls every 50 ms for at most 5 seconds, which is about 100
        /// checks before it gives up.
        /// </summary>
        private const int RECONNECT_WAIT_INTERVAL_MS = 50;
        private const int RECONNECT_WAIT_TIMEOUT_SECONDS = 5;
        private static readonly TimeSpan RECONNECT_WAIT_TIMEOUT = TimeSpan.FromSeconds(RECONNECT_WAIT_TIMEOUT_SECONDS);
        /// <summary>
        /// Connect's retry sleeps start at 500 ms and double, and the first value above 4000 ends
        /// the loop.
        /// </summary>
        private const int INITIAL_RETRY_BACKOFF = 500;
        private const int MAXIMUM_RETRY_BACKOFF = 4000;

        /// <summary>
        /// Message type used only by TestConnection; OnRequestReceived recognizes it and returns
        /// before any handler lookup.
        /// </summary>
        private const string CONNECTION_TEST_MESSAGE = "CONNECTION_TEST_MESSAGE";
        /// <summary>
        /// Assembly of ICoreClient, used to resolve incoming message type names and to read typed
        /// responses.
        /// </summary>
        private Assembly assembly;

        /// <summary>
        /// Guards connection setup and teardown. Reconnect holds it across the whole Connect call,
        /// and Monitor reentrancy lets the nested InitializeConnection take it again on the same
        /// thread.
        /// </summary>
        protected readonly object mutex = new object();
        /// <summary>
        /// Scheduler that runs SendAsync bodies; SendUnqueuedAsync does not go through it.
        /// </summary>
        private readonly FifoTaskScheduler taskScheduler = new FifoTaskScheduler("CoreClient");

        /// <summary>
        /// Volatile, so a StopReconnecting call from another thread ends Connect's retry loop at
        /// its next check.
        /// </summary>
        private volatile bool stopReconnecting;
        /// <summary>
        /// Set at the start of Reconnect and cleared only when the connection test started by
        /// InitializeConnection succeeds.
        /// </summary>
        private bool isReconnecting;

        /// <summary>
        /// Both send methods read this without taking mutex and return a default response when it
        /// is null.
        /// </summary>
        protected AppServiceConnection connection;
        /// <summary>
        /// Raised after the service closes so the owner can call Reconnect from a thread where
        /// blocking is acceptable.
        /// </summary>
        protected Action AppServiceClosed;

        /// <summary>
        /// Maps a request message type to its handler; it is locked on itself in
        /// InitializeRequestHandlers and OnRequestReceived.
        /// </summary>
        private Dictionary<Type, ICoreMessageHandler> messageHandlers = new Dictionary<Type, ICoreMessageHandler>();

        public CoreClient()
        {
            assembly = typeof(ICoreClient).Assembly;
        }

        /// <summary>
        /// Installs a freshly opened connection. Under mutex it tears down any previous one, then
        /// subscribes to close and request events before storing the new connection. Finally it
        /// starts a connection test whose continuation runs later, outside the lock.
        /// </summary>
        public void InitializeConnection(AppServiceConnection appConnection)
        {
            lock (mutex)
            {
                LOG.Info($"Initializing connection.");
                if (connection != null)
                {
                    LOG.Info($"Existing connection found; disposing existing connection.");
                    CleanUpConnection();
                }

                appConnection.ServiceClosed += OnServiceClosed;
                appConnection.RequestReceived += OnRequestReceived;

                connection = appConnection;

                LOG.Info($"Connection initialized.");

                TestConnection(appConnection).ContinueWith((success) =>
                {
                    // Only a successful test clears isReconnecting. On failure the flag stays set,
                    // so a pending WaitForSuccessfulReconnect runs until its 5 second limit.
                    if (success.Result)
                    {
                        LOG.Info("AppService has reconnected successfully");
                        isReconnecting = false;
                    }
                    else
                    {
                        if (isReconnecting)
                        {
                            LOG.Debug("AppService has not successfully connected yet. Delaying retries until connection is successful");
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Blocks the calling thread until isReconnecting is cleared or 5 seconds pass, and returns
        /// whether the flag was cleared.
        /// </summary>
        private bool WaitForSuccessfulReconnect()
        {
            DateTime start = DateTime.Now;
            while (isReconnecting && DateTime.Now - start < RECONNECT_WAIT_TIMEOUT)
            {
                Thread.Sleep(RECONNECT_WAIT_INTERVAL_MS);
            }
            return !isReconnecting;
        }

        // There can be cases whether the app service connection item lingers around after crashes and even after restarting
        // Especially after a UWP code hotfix, sometimes the app service is still connected to the old build
        // The only way to prevent this is to test the connection and force a reconnect attempt
        // Here we test the connection to the AppServiceProvider so that Extension can direct users to the Alexa app
        // INB v1.0 was known to not send users to the Alexa app until an alexa command is said (when AppService.OpenAsync is called again)
        // For v1.1 we moved connecting inside the OOBE to attempt to circumvent this problem, but there are still cases where the issue surfaces
        // This fix should mitigate the issue by forcing a reconnect attempt here
        private async Task<bool> TestConnection(AppServiceConnection appConnection)
        {
            // Sends an empty object payload tagged with the test type. Only a Success status
            // counts, and any exception is logged and reported as false.
            try
            {
                var message = new ValueSet();
                message.Add(MessageConstants.MESSAGE_TYPE_KEY, CONNECTION_TEST_MESSAGE);
                message.WriteToValueSet(MessageConstants.MESSAGE_KEY, new object());
                AppServiceResponse response = await appConnection.SendMessageAsync(message);
                return (response.Status == AppServiceResponseStatus.Success);
            }
            catch (Exception exception)
            {
                LOG.Error(exception, "Unexpected Error during connection test");
            }

            return false;
        }

        /// <summary>
        /// Runs when the platform closes the connection. Cleanup happens under mutex, and
        /// AppServiceClosed is raised only after the lock is released.
        /// </summary>
        private void OnServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            lock (mutex)
            {
                LOG.Info($"AppServiceConnection Closed. Status: {args.Status} sender: {sender}");
                CleanUpConnection();
            }

            // Cannot call Reconnect() since this is in 'Background' thread and reconnect will sleep while waiting 
            // for a request response, in extension, AppService is requested on the UI thread, and we do not 
            // want to block UI thread or we will crash extension. 
            // Signal to Desktop Extension to call Reconnect
            AppServiceClosed?.Invoke();
        }

        /// <summary>
        /// Replaces the whole handler table. A second handler for the same message type makes
        /// Dictionary.Add throw, leaving only the handlers added before it.
        /// </summary>
        public void InitializeRequestHandlers(IEnumerable<ICoreMessageHandler> requestHandlers)
        {
            LOG.Debug("Initializing Request Handlers");
            lock (messageHandlers)
            {
                if (messageHandlers.Count > 0)
                {
                    messageHandlers.Clear();
                }

                foreach (ICoreMessageHandler requestHandler in requestHandlers)
                {
                    messageHandlers.Add(requestHandler.GetHandledMessageType(), requestHandler);
                }
            }
        }

        /// <summary>
        /// Opens a new connection, blocking on OpenAsync for each attempt, and returns false at
        /// once while reconnecting is stopped.
        /// </summary>
        public bool Connect()
        {
            // if we are still reconnecting stop
            if (stopReconnecting == true)
            {
                return false;
            }

            AppServiceConnection appConnection = new AppServiceConnection
            {
                AppServiceName = "ComAmazonAlexaCore",
                PackageFamilyName = Package.Current.Id.FamilyName
            };

            // shouldRetry starts false, and a status not listed in the switch keeps the value from
            // the previous attempt.
            bool shouldRetry = false;
            int retryBackoff = INITIAL_RETRY_BACKOFF;
            do
            {
                Task<AppServiceConnectionStatus> openTask = appConnection.OpenAsync().AsTask();
                openTask.Wait();
                AppServiceConnectionStatus status = openTask.Result;
                // Success hands the connection to InitializeConnection and returns without
                // disposing it. Temporary unavailability and Unknown are retried, while a missing
                // app or missing service stops the loop.
                switch (status)
                {
                    case AppServiceConnectionStatus.Success:
                        LOG.Info("Connection established");
                        InitializeConnection(appConnection);
                        return true;
                    case AppServiceConnectionStatus.AppUnavailable:
                        shouldRetry = true;

                        LOG.Warn("The package for the app service to which a connection was attempted is temporarily unavailable.");
                        break;
                    case AppServiceConnectionStatus.AppNotInstalled:
                        shouldRetry = false;

                        LOG.Error("The app AppServicesProvider is not available.");
                        break;
                    case AppServiceConnectionStatus.AppServiceUnavailable:
                        shouldRetry = false;

                        LOG.Error($"The app AppServicesProvider is installed but it does not provide the app service {appConnection.AppServiceName}.");
                        break;
                    case AppServiceConnectionStatus.Unknown:
                        shouldRetry = true;

                        LOG.Error("An unkown error occurred while we were trying to open an AppServiceConnection.");
                        break;
                }

                // This is checked before sleeping. The sleeps run 500, 1000, 2000 and 4000 ms,
                // after which the backoff becomes 8000, so the fifth failed open breaks out after
                // 7.5 seconds of sleeping.
                if (retryBackoff > MAXIMUM_RETRY_BACKOFF)
                {
                    LOG.Error("Failed too many attempts to create the AppServiceConnection.");
                    break;
                }

                if (shouldRetry)
                {
                    LOG.Info($"Retrying the AppServiceConnection in [{retryBackoff}] ms.");
                    Thread.Sleep(retryBackoff);
                    retryBackoff *= 2;
                }
            } while (shouldRetry && !stopReconnecting);

            // Every failing path reaches here, so the unopened connection is disposed; only a
            // successful open keeps it.
            appConnection.Dispose();
            return false;
        }

        /// <summary>
        /// Tears down the current connection and opens a new one while holding mutex for the whole
        /// call. Other threads that need mutex wait through Connect's backoff sleeps.
        /// </summary>
        public bool Reconnect()
        {
            LOG.Info("Reconnecting the CoreClient");
            lock (mutex)
            {
                isReconnecting = true; //Do this here so new threads enter the retry wait loop

                // Stop waiting on the existing connection, throw exceptions for outstanding messages (in sendcoreasync)
                StopReconnecting();

                // Cleanup the connect
                connection?.Dispose();
                connection = null;

                // Cleared after the StopReconnecting call above, so Connect does not return false
                // immediately. A StopReconnecting from another thread during Connect can still end
                // its retry loop.
                stopReconnecting = false;

                // normal connecting logic, keep in mind stopReconnecting can be set while in the connect
                bool result = Connect();
                // The hook runs under mutex, and isReconnecting may still be true here because the
                // connection test completes asynchronously.
                if (result)
                {
                    OnSuccessfulReconnect();
                }
                return result;
            }
        }

        /// <summary>
        /// Called by Reconnect only after Connect succeeded.
        /// </summary>
        protected abstract void OnSuccessfulReconnect();

        /// <summary>
        /// Sets the flag read by Connect and its retry loop, then calls the subclass hook;
        /// Reconnect goes through this on every run as well.
        /// </summary>
        public void StopReconnecting()
        {
            LOG.Info("Stopping desktop extension reconnect logic.");
            stopReconnecting = true;

            OnReconnectLogicStopped();
        }

        protected abstract void OnReconnectLogicStopped();

        /// <summary>
        /// Sends one request on the current connection with no retry or reconnect. A null
        /// connection, a 10 second timeout, a non-Success status or any exception all give
        /// default(U).
        /// </summary>
        public async Task<U> SendUnqueuedAsync<T,U>(T request) where T : CoreMessage where U : CoreResponse
        {
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    if (connection == null)
                    {
                        LOG.Warn("Tried to send message on null connection.");
                        return default(U);
                    }

                    ValueSet valueSet = new ValueSet();
                    valueSet.Add(MessageConstants.MESSAGE_TYPE_KEY, typeof(T).FullName);
                    valueSet.WriteToValueSet(MessageConstants.MESSAGE_KEY, request);
                    var task = connection.SendMessageAsync(valueSet).AsTask();
                    if (!task.Wait(SEND_MESSAGE_TIMEOUT_MS))
                    {
                        LOG.Error("SendUnqueuedAsync timed out for {0}. Returning default response", AlexaLogger.Args(typeof(T).FullName));
                        return default(U);
                    }

                    U result = default(U);
                    if (task.Result.Status == AppServiceResponseStatus.Success)
                    {
                        LOG.Debug("SendUnqueuedAsync successfully sent for " + typeof(T).FullName);
                        result = task.Result.Message.ReadFromValueSet<U>(MessageConstants.RESPONSE_KEY, typeof(U).FullName, assembly);
                    }

                    return result;
                }
                catch (Exception exception)
                {
                    LOG.Error(exception, "Failed to send unqueued app service request");
                }
                return default(U);
            });
        }

        /// <summary>
        /// Works like SendUnqueuedAsync, but runs on taskScheduler and, if the first send times
        /// out, reconnects and resends the same ValueSet once. The worst case blocks a scheduler
        /// thread for two 10 second waits plus Connect's backoff and up to 5 seconds of polling.
        /// </summary>
        public async Task<U> SendAsync<T,U>(T request, bool enableVerboseLogging = true) where T : CoreMessage where U : CoreResponse
        {
            // Sending requests initially occurs on the uwp thread, if this waits indefinitely, the extension 100% CPU. We give the connection
            // a chance to reconnect, and return null if it cannot. It is likely that retrying fails if we wait until this has
            // retried.
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    if (enableVerboseLogging)
                    {
                        LOG.Debug("Sending message {0}", AlexaLogger.Args(typeof(T).FullName));
                    }

                    if (connection == null)
                    {
                        LOG.Warn("Tried to send message on null connection.");
                        return default(U);
                    }

                    ValueSet valueSet = new ValueSet();
                    valueSet.Add(MessageConstants.MESSAGE_TYPE_KEY, typeof(T).FullName);
                    valueSet.WriteToValueSet(MessageConstants.MESSAGE_KEY, request);

                    AppServiceResponse response;
                    var task = connection.SendMessageAsync(valueSet).AsTask();

                    if (!task.Wait(SEND_MESSAGE_TIMEOUT_MS))
                    {
                        LOG.Warn("SendAsync timed out for {0}. Reconnnecting and sending message again", AlexaLogger.Args(typeof(T).FullName));
                        if (Reconnect() == false)
                        {
                            LOG.Error("Failed to reconnect AppService");
                            return default(U);
                        }
                        // Waits up to 5 seconds for the test on the new connection to clear
                        // isReconnecting. The resend below uses connection as InitializeConnection
                        // stored it.
                        WaitForSuccessfulReconnect(); // Wait for InitializeConnection to validate a new connection
                        
                        // Send the message again after the connection has been successfully reconnected
                        task = connection.SendMessageAsync(valueSet).AsTask();
                        
                        if (!task.Wait(SEND_MESSAGE_TIMEOUT_MS))
                        { 
                            LOG.Error("SendAsync retry timed out for {0}. Returning default response", AlexaLogger.Args(typeof(T).FullName));
                            return default(U);
                        }
                    }

                    response = task.Result;

                    U result = default(U);
                    // Non-Success statuses are logged and yield default(U) instead of throwing.
                    if (response.Status == AppServiceResponseStatus.Success)
                    {
                        if (enableVerboseLogging)
                        {
                            LOG.Debug("SendAsync succesfully sent for " + typeof(T).FullName);
                        }
                        result = response.Message.ReadFromValueSet<U>(MessageConstants.RESPONSE_KEY, typeof(U).FullName, assembly);
                    }
                    else
                    {
                        LOG.Error("SendAsync failed for {0}", AlexaLogger.Args(typeof(T).FullName));
                    }

                    return result;
                }
                catch (Exception exception)
                {
                    LOG.Error(exception, "Failed to send app service request");
                }
                return default(U);
            }, CancellationToken.None, TaskCreationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Handles incoming requests. The deferral keeps the request open across the awaited
        /// response and is completed in finally on every path, including the early returns.
        /// </summary>
        private async void OnRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // DOCS: https://docs.microsoft.com/en-us/windows/uwp/launch-resume/how-to-create-and-consume-an-app-service
            // DOCS: https://docs.microsoft.com/en-us/uwp/api/windows.applicationmodel.appservice.appservice.requestreceived
            AppServiceDeferral messageDeferral = args.GetDeferral();
            try
            {
                // Requests from another package are dropped without a response, while an empty
                // sender family name is let through.
                if (!string.IsNullOrEmpty(sender.PackageFamilyName) && !sender.PackageFamilyName.Equals(Package.Current.Id.FamilyName))
                {
                    return;
                }

                AppServiceRequest request = args.Request;
                var valueSet = request.Message;
                string requestType = (string)valueSet[MessageConstants.MESSAGE_TYPE_KEY];
                // Connection tests from the other side reach no handler and get no response sent
                // here.
                if (requestType == CONNECTION_TEST_MESSAGE)
                {
                    LOG.Debug("Received connection test message");
                    return;
                }
                LOG.Debug("Received app service request: " + requestType);

                // Assembly.GetType returns null for a name this assembly does not define. A null
                // key makes TryGetValue throw, so such a request ends in the catch block with no
                // response sent.
                Type requestTypeType = assembly.GetType(requestType);
                CoreMessage requestMessage = valueSet.ReadFromValueSet<CoreMessage>(MessageConstants.MESSAGE_KEY, requestTypeType);

                ICoreMessageHandler requestHandler;
                lock (messageHandlers)
                {
                    messageHandlers.TryGetValue(requestTypeType, out requestHandler);
                }
                ValueSet responseMessage = new ValueSet();
                // Without a matching handler the caller still receives a response, just an empty
                // ValueSet.
                if (requestHandler != null)
                {
                    LOG.Debug("Handling app service request: " + requestType);
                    CoreResponse coreResponse = requestHandler.Handle(requestMessage);
                    responseMessage.WriteToValueSet(MessageConstants.RESPONSE_KEY, coreResponse);
                }
                else
                {
                    LOG.Warn("Message Handlers have not been initialized yet. Sending empty response.");
                }

                AppServiceResponseStatus status = await request.SendResponseAsync(responseMessage);
                HandleResponseStatus(status);
            }
            catch (Exception exception)
            {
                LOG.Error(exception, "App service request received failed.");
            }
            finally
            {
                messageDeferral.Complete();
            }
        }

        /// <summary>
        /// Logs failure statuses only; Success and any status not listed are ignored.
        /// </summary>
        private void HandleResponseStatus(AppServiceResponseStatus status)
        {
            switch (status)
            {
                case AppServiceResponseStatus.Failure:
                    LOG.Error("App service response failed.");
                    break;
                case AppServiceResponseStatus.ResourceLimitsExceeded:
                    LOG.Error("App service response exceeded resource limits.");
                    break;
                case AppServiceResponseStatus.Unknown:
                    LOG.Error("App service response unknown.");
                    break;
                case AppServiceResponseStatus.RemoteSystemUnavailable:
                    LOG.Error("App service response remote system unavailable.");
                    break;
                case AppServiceResponseStatus.MessageSizeTooLarge:
                    LOG.Error("App service response message size too large.");
                    break;
            }
        }
    }
}
