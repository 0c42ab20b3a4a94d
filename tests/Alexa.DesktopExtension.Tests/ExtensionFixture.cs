using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Alexa.DesktopExtension.Forms;
using Microsoft.Win32;
using Windows.ApplicationModel.AppService;
using Xunit;

namespace Alexa.DesktopExtension.Tests
{
    /// <summary>
    /// Runs the extension in this process the way Program does once its checks pass: a DesktopExtensionManager
    /// on its own UI thread, connected to the app's side of ComAmazonAlexaCore. The OEM LED extension is
    /// registered first, where HPLedModule looks for it.
    /// </summary>
    public sealed class ExtensionFixture : IDisposable
    {
        public readonly App App;
        public readonly DesktopExtensionManager Manager = new DesktopExtensionManager();
        public readonly AppServiceConnection Connection;
        private readonly Thread uiThread;

        public ExtensionFixture()
        {
            StandIn.Init();
            // Written before the UI thread starts, so the LED module finds the extension when the
            // manager builds it.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Amazon\Alexa"))
            {
                key.SetValue("Extension", Path.Combine(StandIn.Out, "HPLed.dll"));
            }

            App = new App();
            // The form reads the AoAc capability once, when it is built: build it on an AoAc device.
            File.WriteAllText(StandIn.DeviceFile("aoac"), "");
            // WinForms needs an STA thread. Because the thread is a background thread, it cannot
            // keep the test process alive if Shutdown does not end Run.
            uiThread = new Thread(() => Manager.Run()) { IsBackground = true, Name = "Extension UI" };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            Connection = App.WaitForConnection();
            // Removed only once the connection exists. Tests that need AoAc afterwards write the
            // file themselves.
            File.Delete(StandIn.DeviceFile("aoac"));
        }

        public BackgroundForm Form => (BackgroundForm)typeof(DesktopExtensionManager)
            .GetField("backgroundForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager);

        public void Dispose()
        {
            Manager.Shutdown();
            // Waits at most 10 seconds, so a hung UI thread cannot stall the run.
            uiThread.Join(10000);
            App.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one fixture for every class in the "Extension" collection and runs those
    /// classes one at a time. They therefore share one extension and its static state.
    /// </summary>
    [CollectionDefinition("Extension")]
    public class ExtensionCollection : ICollectionFixture<ExtensionFixture>
    {
    }
}
