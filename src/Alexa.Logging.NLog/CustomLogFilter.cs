using System;

namespace Alexa.Logging.NLog
{
	public class CustomLogFilter
	{
		/// <summary>
		/// The type's full name becomes an exact logger name pattern with no wildcard, so only
		/// loggers named after that type match.
		/// </summary>
		public CustomLogFilter(string name,
			Type sourceType,
			ILogFilePath filePath)
			: this(name, sourceType.ToString(), filePath)
		{
		}

		public CustomLogFilter(string name,
			string loggerNamePattern,
			ILogFilePath filePath)
		{
			Name = name;
			LoggerNamePattern = loggerNamePattern;
			FilePath = filePath;
		}

		// The name of the custom filter (used to derive the NLog target names and the base log file names).
		public string Name { get; }

		// The name pattern of the logger which this filer should match (i.e. "Alexa.Shopping.*")
		public string LoggerNamePattern { get; }

		// The relative path to the log file (i.e. "Logs/Recording/alexa-shopping-recording.log")
		public ILogFilePath FilePath { get; }
	}
}
