namespace Alexa.Extensions
{
    /// <summary>
    /// Implemented by an OEM extension that shows the Alexa state on the device (for example on an LED).
    /// </summary>
    public interface IAlexaStateHandler
    {
        void SetAlexaState(string state);
    }
}
