// Stands in for the OEM (HP) LED extension: shows each Alexa state on the stand-in LED, the text file
// $STANDIN_HOME/device/led (STANDIN_HOME defaults to $HOME/.standin).
using System;
using System.ComponentModel.Composition;
using System.IO;
using Alexa.Extensions;

namespace HPLed
{
    [Export(typeof(IAlexaStateHandler))]
    public class LedAlexaStateHandler : IAlexaStateHandler
    {
        public void SetAlexaState(string state)
        {
            var home = Environment.GetEnvironmentVariable("STANDIN_HOME");
            if (string.IsNullOrEmpty(home))
            {
                home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".standin");
            }

            var device = Path.Combine(home, "device");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "led"), state ?? "");
        }
    }
}
