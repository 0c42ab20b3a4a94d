/*
 * Wraps a file path string as a value object and exposes it unchanged as FullPath, which
 * LogLocation.Combine joins onto a directory.
 */
using System;

using Alexa.Extensions;
using Alexa.ValueObjects;

namespace Alexa.Logging
{
    public class LogFilePath : ValueObject<String>, ILogFilePath
    {

        #region Constructors and Destructors

        public LogFilePath(String value) : base(value) { }

        #endregion


        #region Properties

        public String FullPath => this.Value;

        #endregion

    }
}
