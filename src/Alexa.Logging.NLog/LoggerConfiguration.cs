/*
 * Builds an NLog configuration fluently: each With method adds a target and a logging rule to one
 * shared configuration. Initialize installs it globally, so it should be called last. Call order
 * matters, because the debug logger's final rule for Alexa.Shopping.* stops later rules from
 * seeing those events.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Conditions;
using NLog.Filters;
using NLog.Targets;
using NLog.Layouts;
using NLog.Time;

namespace Alexa.Logging.NLog {
	public class LoggerConfiguration {
		private const string   LAYOUT                = "${message}";
		/// <summary>
		/// With daily archiving, up to 28 archived days are kept per file target.
		/// </summary>
		private const int      DAYS_TO_ARCHIVE       = 28;
		private const string   ALEXA_SHOPPING_NAMESPACE = "Alexa.Shopping.*";

		
		static readonly ILogLocation DEBUG_LOG_DIRECTORY  = new LogLocation("Debug");
		static readonly ILogLocation RECORDING_LOG_DIRECTORY = new LogLocation("Recording");
		static readonly ILogLocation TRACE_LOG_DIRECTORY  = new LogLocation("Trace");
		
		/// <summary>
		/// The UTC short date in the name starts a new file each UTC day.
		/// </summary>
		static readonly ILogFilePath RECORDING_LOG_FILE_PATH = new LogFilePath("alexa-recording-${shortdate:universalTime=True}.log");
		static readonly ILogFilePath DEBUG_LOG_FILE_PATH = new LogFilePath("alexa-debug-${shortdate:universalTime=True}.log");
		static readonly ILogFilePath TRACE_LOG_FILE_PATH = new LogFilePath("alexa-trace-${shortdate:universalTime=True}.log");
		
		readonly LoggingConfiguration configuration;
		readonly ILogLocation root;

		public LoggerConfiguration(ILogLocation logLocation) {
			root = logLocation;
			root.EnsureExists();
			configuration = new LoggingConfiguration();
		}

		public LoggerConfiguration WithCustomFilter(CustomLogFilter filter) {
			// Custom filter files sit directly under the root with no subfolder. They take every
			// level for their pattern.
			AddFileTarget(root, 
				filter.FilePath,
				filter.LoggerNamePattern,
				LogLevel.Trace,
				$"custom-{filter.Name}");

			return this;
		}

		public LoggerConfiguration WithDebugLogger() {
			// Ignore the Alexa.Shopping.* namespace in our general Debug log: these will have their own custom filters
			// applied
			configuration.AddRule(LogLevel.Trace, LogLevel.Info, new NullTarget(), ALEXA_SHOPPING_NAMESPACE,  true);

			// Rules added after the final null rule never see Alexa.Shopping Trace to Info events.
			// Custom filters added earlier still do, and Warn and above still reach this file.
			AddFileTarget(root.Combine(DEBUG_LOG_DIRECTORY),
				DEBUG_LOG_FILE_PATH,
				"*",
				LogLevel.Debug,
				"debug");
			return this;
		}

		public LoggerConfiguration WithTraceLogger() {
			AddFileTarget(root.Combine(TRACE_LOG_DIRECTORY),
				TRACE_LOG_FILE_PATH,
				"*",
				LogLevel.Trace,
				"trace");
			return this;
		}

		public LoggerConfiguration WithRecordingLogger() {
			// Only messages starting with "[Record]" at Debug or above reach the recording file.
			var filterNot = new ConditionBasedFilter() {
				Condition = "not starts-with('${message}','[Record]')",
				Action = FilterResult.Ignore
			};

			AddFileTarget(root.Combine(RECORDING_LOG_DIRECTORY),
				RECORDING_LOG_FILE_PATH,
				"*",
				LogLevel.Debug,
				"recording",
				filterNot);
			
			return this;
		}

		public LoggerConfiguration WithConsoleLogger()
		{
			var consoleTarget = new ColoredConsoleTarget() {
				Layout = LAYOUT
			};

			var consoleLoggingRule = new LoggingRule("*", LogLevel.Trace, consoleTarget);
			configuration.LoggingRules.Add(consoleLoggingRule);
			configuration.AddTarget("debug-console", consoleTarget);

			return this;
		}

		public void Initialize()
		{
			global::NLog.LogManager.Configuration = configuration;
			// UTC timestamps match the universalTime dates used in file names.
			TimeSource.Current = new FastUtcTimeSource();
		}

		void AddFileTarget(ILogLocation rootFolder, ILogFilePath filePath, string namePattern, LogLevel minLevel, string targetName, Filter ruleFilter = null) {
			rootFolder.EnsureExists();
			var absolutePath = rootFolder.Combine(filePath);
			var fileTarget = new FileTarget {
				FileName = absolutePath.FullPath,
				Layout = LAYOUT,
				EnableArchiveFileCompression = true,
				ArchiveEvery = FileArchivePeriod.Day,
				MaxArchiveFiles = DAYS_TO_ARCHIVE
			};

			// A rule with only a minimum level matches from that level up to Fatal.
			var minTargetRule = new LoggingRule(namePattern, minLevel, fileTarget);
			if (ruleFilter != null) {
				minTargetRule.Filters.Add(ruleFilter);
			}
			configuration.LoggingRules.Add(minTargetRule);
			configuration.AddTarget(targetName, fileTarget);
		}
	}
}
