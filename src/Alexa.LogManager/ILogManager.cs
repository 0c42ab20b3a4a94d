/*
 * Exposes the directory where logs are kept.
 */
using System.IO;

namespace Alexa.LogManager
{
    public interface ILogManager
    {
        DirectoryInfo LogLocation { get; }
    }
}
