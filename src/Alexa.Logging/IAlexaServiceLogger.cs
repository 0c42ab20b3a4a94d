namespace Alexa.Logging
{
    /// <summary>
    /// Logger of the Alexa service.
    /// </summary>
    public interface IAlexaServiceLogger : IAlexaLogger
    {
    }
}
