// Stand-in for the Windows Runtime app services (Windows.ApplicationModel.AppService) on Linux.
// A connection runs over loopback TCP. A provider publishes its port as text in
// <package folder>/AppServices/<AppServiceName>. Each frame is one JSON object on one line:
//   {"id":N,"kind":"request","message":{...}}
//   {"id":N,"kind":"response","status":"Success","message":{...}}
// where "message" holds the ValueSet (values keep their JSON primitive types: string, integer as Int64,
// floating point as Double, boolean, null) and a response carries the id of the request it answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// Only five of the Windows members. Statuses the Windows enum also has, such as
    /// RemoteSystemUnavailable, NotAuthorized or NetworkNotAvailable, do not exist in this stub.
    /// </summary>
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown,
    }

    /// <summary>
    /// Fewer members than in Windows, whose enum also has AppUnavailable, AuthenticationError,
    /// NetworkNotAvailable, DisabledByPolicy and WebServiceUnavailable.
    /// </summary>
    public enum AppServiceResponseStatus
    {
        Success,
        Failure,
        ResourceLimitsExceeded,
        Unknown,
        RemoteSystemUnavailable,
        MessageSizeTooLarge,
    }

    public enum AppServiceClosedStatus
    {
        Completed,
        Canceled,
        ResourcesUnavailable,
        Unknown,
    }

    /// <summary>A connection to an app service: either side sends requests and answers the other's.</summary>
    public sealed class AppServiceConnection : IDisposable
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly object gate = new object();
        private readonly object writeGate = new object();
        private readonly Dictionary<long, TaskCompletionSource<AppServiceResponse>> pendingResponses =
            new Dictionary<long, TaskCompletionSource<AppServiceResponse>>();

        // Requests that arrive while nobody listens to RequestReceived wait here for the first listener.
        private readonly Queue<AppServiceRequest> heldRequests = new Queue<AppServiceRequest>();
        private TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> requestReceived;

        private TcpClient client;
        private StreamWriter writer;
        private long lastRequestId;
        private bool ended;
        private bool disposed;

        public AppServiceConnection()
        {
        }

        /// <summary>The provider side of an accepted socket; it is open at once.</summary>
        internal AppServiceConnection(TcpClient accepted, string appServiceName)
        {
            AppServiceName = appServiceName;
            PackageFamilyName = string.Empty;
            Attach(accepted);
        }

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        /// <summary>Raised when the far end closes the connection (not on a local <see cref="Dispose"/>).</summary>
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>Raised on a pool thread for each request from the far end.</summary>
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived
        {
            add
            {
                var held = new List<AppServiceRequest>();
                lock (gate)
                {
                    requestReceived += value;
                    if (requestReceived != null)
                    {
                        held.AddRange(heldRequests);
                        heldRequests.Clear();
                    }
                }

                held.ForEach(Dispatch);
            }

            remove
            {
                lock (gate)
                {
                    requestReceived -= value;
                }
            }
        }

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            return new TaskAsyncOperation<AppServiceConnectionStatus>(Task.Run(() => Open()));
        }

        /// <summary>Sends a request; completes with the far end's response, or with
        /// <see cref="AppServiceResponseStatus.Failure"/> when the connection is not open or closes first.</summary>
        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            JObject body = ToJson(message);
            var response = new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            long id;
            lock (gate)
            {
                if (client == null || ended)
                {
                    response.SetResult(AppServiceResponse.Failed());
                    return new TaskAsyncOperation<AppServiceResponse>(response.Task);
                }

                id = ++lastRequestId;
                pendingResponses.Add(id, response);
            }

            if (!Write(new JObject { ["id"] = id, ["kind"] = "request", ["message"] = body }))
            {
                lock (gate)
                {
                    pendingResponses.Remove(id);
                }

                response.TrySetResult(AppServiceResponse.Failed());
            }

            return new TaskAsyncOperation<AppServiceResponse>(response.Task);
        }

        /// <summary>Closes the connection; pending requests complete with Failure.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            End(raiseServiceClosed: false, AppServiceClosedStatus.Canceled);
        }

        internal void StartReading()
        {
            TcpClient socket;
            lock (gate)
            {
                socket = client;
            }

            var reader = new Thread(() => ReadFrames(socket))
            {
                IsBackground = true,
                Name = "AppServiceConnection " + AppServiceName,
            };
            try
            {
                reader.Start();
            }
            catch (SystemException) when (Environment.HasShutdownStarted)
            {
                // The process is exiting (Mono refuses new threads then): drop the connection quietly.
                End(raiseServiceClosed: false, AppServiceClosedStatus.Canceled);
            }
        }

        internal bool SendResponse(long requestId, ValueSet message)
        {
            JObject body = ToJson(message ?? new ValueSet());
            return Write(new JObject
            {
                ["id"] = requestId,
                ["kind"] = "response",
                ["status"] = AppServiceResponseStatus.Success.ToString(),
                ["message"] = body,
            });
        }

        private AppServiceConnectionStatus Open()
        {
            lock (gate)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(nameof(AppServiceConnection));
                }

                if (client != null)
                {
                    throw new InvalidOperationException("The connection is already open.");
                }
            }

            if (string.IsNullOrEmpty(PackageFamilyName))
            {
                return AppServiceConnectionStatus.AppNotInstalled;
            }

            string packageFolder = StandInFolders.PackageFolder(PackageFamilyName);
            if (!Directory.Exists(packageFolder))
            {
                return AppServiceConnectionStatus.AppNotInstalled;
            }

            string serviceFile = Path.Combine(packageFolder, "AppServices", AppServiceName ?? string.Empty);
            if (string.IsNullOrEmpty(AppServiceName) || !File.Exists(serviceFile))
            {
                return AppServiceConnectionStatus.AppServiceUnavailable;
            }

            string publishedPort;
            try
            {
                publishedPort = File.ReadAllText(serviceFile).Trim();
            }
            catch (IOException)
            {
                return AppServiceConnectionStatus.AppServiceUnavailable;
            }

            if (!int.TryParse(publishedPort, out int port) || port <= 0 || port > IPEndPoint.MaxPort)
            {
                return AppServiceConnectionStatus.AppUnavailable;
            }

            var socket = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                socket.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException exception)
            {
                socket.Close();
                return exception.SocketErrorCode == SocketError.ConnectionRefused
                    ? AppServiceConnectionStatus.AppUnavailable
                    : AppServiceConnectionStatus.Unknown;
            }

            lock (gate)
            {
                if (disposed || client != null)
                {
                    socket.Close();
                    throw disposed
                        ? new ObjectDisposedException(nameof(AppServiceConnection))
                        : new InvalidOperationException("The connection is already open.");
                }

                Attach(socket);
            }

            StartReading();
            return AppServiceConnectionStatus.Success;
        }

        private void Attach(TcpClient socket)
        {
            socket.NoDelay = true;
            client = socket;
            writer = new StreamWriter(socket.GetStream(), Utf8) { NewLine = "\n" };
        }

        private void ReadFrames(TcpClient socket)
        {
            var status = AppServiceClosedStatus.Completed;
            try
            {
                var reader = new StreamReader(socket.GetStream(), Utf8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0)
                    {
                        HandleFrame(line);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException
                || exception is ObjectDisposedException)
            {
                status = AppServiceClosedStatus.Unknown;
            }
            catch (Exception exception) when (exception is JsonException || exception is FormatException
                || exception is ArgumentException || exception is InvalidCastException)
            {
                // A frame this stand-in cannot read: the far end does not speak the protocol.
                status = AppServiceClosedStatus.Unknown;
            }

            End(raiseServiceClosed: true, status);
        }

        private void HandleFrame(string line)
        {
            JObject frame;
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
            {
                frame = JObject.Load(reader);
            }

            long id = (long)frame["id"];
            string kind = (string)frame["kind"];
            ValueSet message = FromJson(frame["message"] as JObject);
            if (kind == "response")
            {
                if (!Enum.TryParse((string)frame["status"], out AppServiceResponseStatus status))
                {
                    status = AppServiceResponseStatus.Unknown;
                }

                TaskCompletionSource<AppServiceResponse> response;
                lock (gate)
                {
                    if (pendingResponses.TryGetValue(id, out response))
                    {
                        pendingResponses.Remove(id);
                    }
                }

                response?.TrySetResult(new AppServiceResponse(status, message));
            }
            else if (kind == "request")
            {
                Dispatch(new AppServiceRequest(this, id, message));
            }
            else
            {
                throw new JsonSerializationException($"Unknown frame kind '{kind}'.");
            }
        }

        private void Dispatch(AppServiceRequest request)
        {
            TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler;
            lock (gate)
            {
                if (ended)
                {
                    return;
                }

                handler = requestReceived;
                if (handler == null)
                {
                    heldRequests.Enqueue(request);
                    return;
                }
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var args = new AppServiceRequestReceivedEventArgs(request);
                try
                {
                    handler(this, args);
                }
                finally
                {
                    args.HandlerReturned();
                }
            });
        }

        private bool Write(JObject frame)
        {
            string line = frame.ToString(Formatting.None);
            lock (writeGate)
            {
                StreamWriter output;
                lock (gate)
                {
                    if (ended)
                    {
                        return false;
                    }

                    output = writer;
                }

                try
                {
                    output.WriteLine(line);
                    output.Flush();
                    return true;
                }
                catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        private void End(bool raiseServiceClosed, AppServiceClosedStatus status)
        {
            var unanswered = new List<TaskCompletionSource<AppServiceResponse>>();
            TcpClient socket;
            lock (gate)
            {
                if (ended)
                {
                    return;
                }

                ended = true;
                // Mono breaks open sockets while the process exits; that is no close by the far end.
                raiseServiceClosed &= !disposed && !Environment.HasShutdownStarted;
                unanswered.AddRange(pendingResponses.Values);
                pendingResponses.Clear();
                heldRequests.Clear();
                socket = client;
            }

            if (socket != null)
            {
                // Shutting down first wakes a reader blocked on the socket.
                try
                {
                    socket.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
                {
                }

                socket.Close();
            }

            foreach (TaskCompletionSource<AppServiceResponse> response in unanswered)
            {
                response.TrySetResult(AppServiceResponse.Failed());
            }

            if (raiseServiceClosed)
            {
                ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs(status));
            }
        }

        private static JObject ToJson(ValueSet message)
        {
            var json = new JObject();
            foreach (KeyValuePair<string, object> entry in message)
            {
                // Values go through JToken.FromObject, so an Int32 or Single sent here reaches the
                // far end as Int64 or Double. In Windows, a ValueSet keeps the boxed type it was
                // given.
                json[entry.Key] = entry.Value == null ? JValue.CreateNull() : JToken.FromObject(entry.Value);
            }

            return json;
        }

        private static ValueSet FromJson(JObject json)
        {
            var message = new ValueSet();
            if (json != null)
            {
                foreach (JProperty property in json.Properties())
                {
                    // A JSON object or array is stored as a Newtonsoft JToken, a type a Windows
                    // ValueSet never hands out.
                    message[property.Name] = property.Value is JValue value ? value.Value : property.Value;
                }
            }

            return message;
        }
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public AppServiceResponseStatus Status { get; }

        public ValueSet Message { get; }

        internal static AppServiceResponse Failed()
        {
            return new AppServiceResponse(AppServiceResponseStatus.Failure, new ValueSet());
        }
    }

    public sealed class AppServiceClosedEventArgs
    {
        internal AppServiceClosedEventArgs(AppServiceClosedStatus status)
        {
            Status = status;
        }

        public AppServiceClosedStatus Status { get; }
    }

    /// <summary>A request from the far end; answer it once with <see cref="SendResponseAsync"/>.</summary>
    public sealed class AppServiceRequest
    {
        private readonly AppServiceConnection connection;
        private readonly long id;
        private int answered;

        internal AppServiceRequest(AppServiceConnection connection, long id, ValueSet message)
        {
            this.connection = connection;
            this.id = id;
            Message = message;
        }

        public ValueSet Message { get; }

        /// <summary>Answers the request; Failure when it was answered already or the connection has closed.</summary>
        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            return TaskAsyncOperation<AppServiceResponseStatus>.FromResult(Answer(message));
        }

        /// <summary>Answers with an empty Success unless the request was answered already.</summary>
        internal void AnswerIfUnanswered()
        {
            Answer(new ValueSet());
        }

        private AppServiceResponseStatus Answer(ValueSet message)
        {
            if (Interlocked.Exchange(ref answered, 1) == 1)
            {
                return AppServiceResponseStatus.Failure;
            }

            return connection.SendResponse(id, message) ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure;
        }
    }

    /// <summary>A request being handled. The request is answered with an empty Success if it is still
    /// unanswered once the handler has returned and every deferral taken has been completed.</summary>
    public sealed class AppServiceRequestReceivedEventArgs
    {
        private readonly object gate = new object();
        private int openDeferrals;
        private bool handlerReturned;

        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral()
        {
            lock (gate)
            {
                openDeferrals++;
            }

            return new AppServiceDeferral(this);
        }

        internal void HandlerReturned()
        {
            lock (gate)
            {
                handlerReturned = true;
            }

            AnswerIfDone();
        }

        internal void DeferralCompleted()
        {
            lock (gate)
            {
                openDeferrals--;
            }

            AnswerIfDone();
        }

        private void AnswerIfDone()
        {
            bool done;
            lock (gate)
            {
                done = handlerReturned && openDeferrals == 0;
            }

            if (done)
            {
                Request.AnswerIfUnanswered();
            }
        }
    }

    public sealed class AppServiceDeferral
    {
        private AppServiceRequestReceivedEventArgs owner;

        internal AppServiceDeferral(AppServiceRequestReceivedEventArgs owner)
        {
            this.owner = owner;
        }

        public void Complete()
        {
            Interlocked.Exchange(ref owner, null)?.DeferralCompleted();
        }
    }

    /// <summary>
    /// Stand-in only API (Windows has no such type; there the system starts the provider app):
    /// listens on a loopback port, publishes it in &lt;package folder&gt;/AppServices/&lt;appServiceName&gt;
    /// and hands each accepted connection, already open, to <see cref="ConnectionReceived"/>.
    /// </summary>
    public sealed class AppServiceProvider : IDisposable
    {
        private readonly string appServiceName;
        private readonly string serviceFile;
        private TcpListener listener;
        private string publishedPort;

        public AppServiceProvider(string packageFamilyName, string appServiceName)
        {
            this.appServiceName = appServiceName;
            serviceFile = Path.Combine(StandInFolders.PackageFolder(packageFamilyName), "AppServices", appServiceName);
        }

        /// <summary>Raised on the provider's accept thread; subscribe to the connection's events here,
        /// requests are read once the handlers have returned.</summary>
        public event Action<AppServiceConnection> ConnectionReceived;

        public void Start()
        {
            if (listener != null)
            {
                throw new InvalidOperationException("The provider has already started.");
            }

            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            publishedPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();

            StandInFolders.WriteAtOnce(serviceFile, publishedPort);

            TcpListener listening = listener;
            new Thread(() => Accept(listening)) { IsBackground = true, Name = "AppServiceProvider " + appServiceName }.Start();
        }

        /// <summary>Stops listening and withdraws the port file; open connections stay open.</summary>
        public void Dispose()
        {
            TcpListener listening = Interlocked.Exchange(ref listener, null);
            if (listening == null)
            {
                return;
            }

            listening.Stop();
            try
            {
                // Leave the file alone if another provider has published its own port since.
                if (File.Exists(serviceFile) && File.ReadAllText(serviceFile).Trim() == publishedPort)
                {
                    File.Delete(serviceFile);
                }
            }
            catch (IOException)
            {
            }
        }

        private void Accept(TcpListener listening)
        {
            while (true)
            {
                TcpClient accepted;
                try
                {
                    accepted = listening.AcceptTcpClient();
                }
                catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException
                    || exception is InvalidOperationException)
                {
                    return;
                }

                var connection = new AppServiceConnection(accepted, appServiceName);
                try
                {
                    ConnectionReceived?.Invoke(connection);
                }
                finally
                {
                    connection.StartReading();
                }
            }
        }
    }
}
