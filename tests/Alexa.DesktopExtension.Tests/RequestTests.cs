using System.IO;
using Reaver.Core.Interface.Messages;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// Requests from the app, answered by the handlers that CoreModule and HPLedModule build.
    /// </summary>
    [Collection("Extension")]
    public class RequestTests
    {
        private readonly ExtensionFixture extension;

        public RequestTests(ExtensionFixture extension)
        {
            this.extension = extension;
        }

        [Fact]
        public void LockStatusFollowsTheSession()
        {
            File.Delete(StandIn.DeviceFile("session_locked"));
            Assert.False((bool)App.Send(extension.Connection, new CheckLockScreenStatusMessage())["IsLocked"]);

            File.WriteAllText(StandIn.DeviceFile("session_locked"), "");
            Assert.True((bool)App.Send(extension.Connection, new CheckLockScreenStatusMessage())["IsLocked"]);
        }
    }
}
