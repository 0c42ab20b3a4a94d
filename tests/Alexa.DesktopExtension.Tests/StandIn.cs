using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Reaver.Core.Interface;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// The test run's stand-in world: one temporary STANDIN_HOME (registry, event log, device files, packages)
    /// and the Alexa app's side of the app service ComAmazonAlexaCore.
    /// </summary>
    internal static class StandIn
    {
        public const string FamilyName = "Amazon.Alexa_tests";
        public const string ServiceName = "ComAmazonAlexaCore";

        public static readonly string Out = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
        /// <summary>
        /// The process id in the name keeps separate test runs from sharing a home.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "standin-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Device = Path.Combine(Home, "device");
        public static readonly string PackageFolder = Path.Combine(Home, "Packages", FamilyName);

        static StandIn()
        {
            Directory.CreateDirectory(Device);
            Directory.CreateDirectory(PackageFolder);
            Environment.SetEnvironmentVariable("STANDIN_HOME", Home);
            Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", FamilyName);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Home, "eventlog"));
            // Uses ":" as the separator, the Unix PATH form.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Out, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            ApplicationData.Current.LocalSettings.Values["processId"] = Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Empty on purpose: calling it makes sure the static constructor has set up the
        /// environment.
        /// </summary>
        public static void Init()
        {
        }

        public static string DeviceFile(string name) => Path.Combine(Device, name);

        /// <summary>Polls until the condition holds or the timeout passes.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            // The condition is checked before the clock, so one already true returns at once; it
            // is then rechecked every 50 ms until the timeout passes.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// The app's side: provides ComAmazonAlexaCore, answers the extension's requests {"IsSuccessful":true}
    /// and keeps them, and sends the app's messages to the extension.
    /// </summary>
    public sealed class App : IDisposable
    {
        private readonly AppServiceProvider provider;

        /// <summary>
        /// Every connection the extension opens, queued for WaitForConnection.
        /// </summary>
        public readonly BlockingCollection<AppServiceConnection> Connections = new BlockingCollection<AppServiceConnection>();
        /// <summary>
        /// Filled on app service threads and emptied by tests, so every access takes its lock.
        /// </summary>
        private readonly List<Tuple<string, JObject>> requests = new List<Tuple<string, JObject>>();

        /// <summary>When false, the app leaves the extension's requests unanswered.</summary>
        public volatile bool Answers = true;

        public App()
        {
            StandIn.Init();
            provider = new AppServiceProvider(StandIn.FamilyName, StandIn.ServiceName);
            provider.ConnectionReceived += connection =>
            {
                connection.RequestReceived += (sender, args) =>
                {
                    // A deferral taken and never completed leaves the extension's request pending.
                    if (!Answers)
                    {
                        args.GetDeferral();
                        return;
                    }
                    var message = args.Request.Message;
                    var type = (string)message["MessageType"];
                    var answer = new ValueSet();
                    // Connection tests get an empty answer and are not recorded.
                    if (type != "CONNECTION_TEST_MESSAGE")
                    {
                        lock (requests)
                        {
                            // Recorded under the message's full type name, which TakeRequest
                            // matches with typeof(T).FullName.
                            requests.Add(Tuple.Create(type, JObject.Parse((string)message["Message"])));
                        }
                        answer.Add("Response", "{\"IsSuccessful\":true}");
                    }
                    args.Request.SendResponseAsync(answer);
                };
                Connections.Add(connection);
            };
            provider.Start();
        }

        public AppServiceConnection WaitForConnection(int timeoutMs = 15000)
        {
            // Fails the test if no connection arrives within the timeout.
            Assert.True(Connections.TryTake(out var connection, timeoutMs), "the extension did not connect");
            return connection;
        }

        /// <summary>Sends a message as the app does; returns the "Response" JSON, or null when there is none.</summary>
        public static JObject Send(AppServiceConnection connection, CoreMessage message)
        {
            // The full type name and the JSON body match the form the handler above records.
            var valueSet = new ValueSet
            {
                { "MessageType", message.GetType().FullName },
                { "Message", JsonConvert.SerializeObject(message) }
            };
            // Blocks until the extension answers.
            var response = connection.SendMessageAsync(valueSet).AsTask().Result;
            // A failed transport fails the test here instead of returning a null message.
            Assert.Equal(AppServiceResponseStatus.Success, response.Status);
            return response.Message.TryGetValue("Response", out var json) ? JObject.Parse((string)json) : null;
        }

        /// <summary>Takes the next message of the given type that the extension sent, waiting for it; null when none came.</summary>
        public JObject TakeRequest<T>(int timeoutMs = 5000)
        {
            JObject found = null;
            StandIn.WaitFor(() =>
            {
                lock (requests)
                {
                    // FindIndex finds the oldest request of that type; requests of other types
                    // stay queued for later calls.
                    var index = requests.FindIndex(request => request.Item1 == typeof(T).FullName);
                    if (index >= 0)
                    {
                        found = requests[index].Item2;
                        requests.RemoveAt(index);
                    }
                }
                return found != null;
            }, timeoutMs);
            return found;
        }

        /// <summary>
        /// The provider is disposed before the connections it handed out.
        /// </summary>
        public void Dispose()
        {
            provider.Dispose();
            foreach (var connection in Connections)
            {
                connection.Dispose();
            }
        }
    }
}
