/*
 * Wraps a directory path as a value object; Combine joins it with another location or a file path,
 * and EnsureExists creates the directory only when it is missing.
 */
using System;
using System.IO;

using Alexa.ValueObjects;
using Alexa.Extensions;

namespace Alexa.Logging
{
    public class LogLocation : ValueObject<String>, ILogLocation
    {

        #region Constructors and Destructors

        public LogLocation(String path) : base(path) { }

        #endregion


        #region Methods

        public ILogLocation Combine(ILogLocation other)
        {
            // Path.Combine returns the second path alone when it is rooted, so combining with an
            // absolute location discards this one.
            return new LogLocation(System.IO.Path.Combine(this.Path, other.Path));
        }

        public ILogFilePath Combine(ILogFilePath filePath)
        {
            return new LogFilePath(System.IO.Path.Combine(this.Path, filePath.FullPath));
        }

        public void EnsureExists()
        {
            if (Directory.Exists(this.Value) == false)
            {
                Directory.CreateDirectory(this.Value);
            }
        }

        #endregion

        #region Properties

        public String Path => this.Value;

        #endregion
    }
}
