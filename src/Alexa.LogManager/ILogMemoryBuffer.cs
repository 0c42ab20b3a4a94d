/*
 * Takes log messages one string at a time.
 */
namespace Alexa.LogManager
{
    public interface ILogMemoryBuffer
    {
        void Add(string msg);
    }
}
