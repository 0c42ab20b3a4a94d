namespace Alexa.Infrastructure
{
    /// <summary>
    /// System events beyond <see cref="Microsoft.Win32.SessionSwitchReason"/> that are reported to the app.
    /// </summary>
    public enum SessionSwitchReasonWrapper
    {
        ConsoleDisplayOff,
        ConsoleDisplayOn,
        LidClose,
        LidOpen
    }
}
