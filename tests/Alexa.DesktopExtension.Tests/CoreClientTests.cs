/*
 * Tests ReconnectingCoreClient against an in-process App that holds the app's side of the app
 * service connection. ConnectedClient builds a client with one request handler, connects it and
 * waits for App to see the connection, handing back the app's end. Through that end a test sends
 * requests into the extension. The tests check handled and unhandled requests, sends from the
 * extension with and without an answer, how Connect fails or retries while the package and service
 * are missing or not yet listening, and the ValueSet round trip of a message.
 */
using System;
using System.IO;
using System.Threading;
using Alexa.DesktopExtension.AppLaunch;
using Alexa.DesktopExtension.Handlers;
using Reaver.Core.Interface;
using Reaver.Core.Interface.Messages;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// The join every request and event rests on: CoreClient over the app service stand-in.
    /// </summary>
    public class CoreClientTests
    {
        /// <summary>
        /// Only the installed-app check is registered, so any other request type reaching this
        /// client has no handler; RequestWithoutHandlerGetsEmptyResponse depends on that.
        /// </summary>
        private static ReconnectingCoreClient ConnectedClient(App app, out AppServiceConnection appSide)
        {
            var client = new ReconnectingCoreClient();
            client.InitializeRequestHandlers(new ICoreMessageHandler[]
            {
                new CheckUWPAppInstalledMessageHandler(new AppLauncher(new Win32AppInfoExtractor()))
            });
            Assert.True(client.Connect());
            appSide = app.WaitForConnection();
            return client;
        }

        [Fact]
        public void RequestFromTheAppIsAnsweredByItsHandler()
        {
            using (var app = new App())
            using (ConnectedClient(app, out var appSide))
            {
                // StandIn.FamilyName is expected to be found installed and the other family name
                // not, so the same handler must answer both true and false.
                var installed = App.Send(appSide, new CheckUWPAppInstalledMessage(StandIn.FamilyName));
                var missing = App.Send(appSide, new CheckUWPAppInstalledMessage("Contoso.NotInstalled_1"));

                Assert.True((bool)installed["IsInstalled"]);
                Assert.False((bool)missing["IsInstalled"]);
            }
        }

        [Fact]
        public void RequestWithoutHandlerGetsEmptyResponse()
        {
            using (var app = new App())
            using (ConnectedClient(app, out var appSide))
            {
                // LockScreenMessage has no handler here, so the client's empty response comes back
                // from App.Send as null.
                Assert.Null(App.Send(appSide, new LockScreenMessage()));
            }
        }

        [Fact]
        public void MessageSentByTheExtensionReachesTheApp()
        {
            using (var app = new App())
            using (var client = ConnectedClient(app, out _))
            {
                // A queued send waits for the app's StatusResponse. The app must also have
                // recorded the message with its Result flag intact.
                var response = client.SendAsync<LockScreenResultMessage, StatusResponse>(new LockScreenResultMessage(true)).Result;

                Assert.True(response.IsSuccessful);
                Assert.True((bool)app.TakeRequest<LockScreenResultMessage>()["Result"]);

                // Unanswered, an unqueued send gives up after its timeout.
                app.Answers = false;
                // With Answers off the app never replies. The unqueued send must finish by itself
                // with a null result, and the 15-second wait bounds how long its timeout may take.
                var unanswered = client.SendUnqueuedAsync<LockScreenResultMessage, StatusResponse>(new LockScreenResultMessage(true));
                Assert.True(unanswered.Wait(15000), "the unqueued send did not time out");
                Assert.Null(unanswered.Result);
            }
        }

        [Fact]
        public void ConnectGivesUpWhenNotInstalledOrServiceMissingAndRetriesWhileUnavailable()
        {
            // Init runs before the folder path is used so it resolves under StandIn.Home. The
            // environment variable and the folder are put back in finally, because other tests
            // rely on the normal family name.
            StandIn.Init();
            const string family = "Amazon.Alexa_later";
            var folder = Path.Combine(StandIn.Home, "Packages", family);
            try
            {
                Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", family);
                using (var client = new ReconnectingCoreClient())
                {
                    Assert.False(client.Connect()); // package not installed

                    Directory.CreateDirectory(folder);
                    Assert.False(client.Connect()); // no app service

                    // The service is published but nobody listens yet: the client retries until the provider starts.
                    var closedPort = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                    // Port 0 picks a free port that is then released, so the port written below
                    // has no listener and attempts to connect are refused until the provider
                    // starts.
                    closedPort.Start();
                    var port = ((System.Net.IPEndPoint)closedPort.LocalEndpoint).Port;
                    closedPort.Stop();
                    Directory.CreateDirectory(Path.Combine(folder, "AppServices"));
                    // The service file holds only the port number, published under the service
                    // name inside the package's AppServices folder.
                    File.WriteAllText(Path.Combine(folder, "AppServices", StandIn.ServiceName), port.ToString());
                    using (var provider = new AppServiceProvider(family, StandIn.ServiceName))
                    {
                        // The timer starts the provider once, 700 ms later, so Connect must keep
                        // retrying across that gap instead of failing on the first refused
                        // attempt.
                        var starter = new Timer(_ => provider.Start(), null, 700, Timeout.Infinite);
                        Assert.True(client.Connect());
                        starter.Dispose();
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", StandIn.FamilyName);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ValueSetRoundTripKeepsConstructorOnlyProperties()
        {
            var valueSet = new ValueSet();
            // The message is read back by its type name and assembly, and must keep the
            // SessionSwitchReason it was constructed with.
            valueSet.WriteToValueSet("Message", new SystemEventMessage("SessionLock"));

            var message = valueSet.ReadFromValueSet<CoreMessage>("Message", typeof(SystemEventMessage).FullName, typeof(CoreMessage).Assembly);

            Assert.Equal("SessionLock", ((SystemEventMessage)message).SessionSwitchReason);
            // A key that was never written reads back as null rather than throwing.
            Assert.Null(valueSet.ReadFromValueSet<CoreMessage>("Missing", typeof(SystemEventMessage)));
        }
    }
}
