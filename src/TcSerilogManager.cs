/*
 * Builds one process-wide Serilog configuration step by step and turns it into the global logger.
 * Callers add console, timestamped-file, daily rolling-file and Windows event-log sinks to the
 * static configuration, each sharing one output template, then call CreateLogger, which assigns
 * Serilog.Log.Logger. ResetLogConfiguration starts again from a fresh configuration. Every event
 * passes through the nested enricher, which supplies the UTC timestamp, the padded level text and
 * the calling thread's correlation string that the template refers to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;

namespace Teamcenter.Logging
{
    using Serilog;

    public static class TcSerilogManager
	{
        /// <summary>
        /// UtcTimestamp, TcLevel and logcorrelation_id are not built-in Serilog properties. They
        /// exist only because TcEventEnricher adds them to every event.
        /// </summary>
        private static readonly string MESSAGE_FORMAT = "{UtcTimestamp:yyyy/MM/dd-HH:mm:ss.fff} UTC - {TcLevel} - {logcorrelation_id} {Message:lj}{NewLine}{Exception}";
        /// <summary>
        /// Every Add method reassigns this field, so sinks accumulate until ResetLogConfiguration
        /// replaces it.
        /// </summary>
        private static Serilog.LoggerConfiguration LOG_CONFIGURATION = new LoggerConfiguration().Enrich.With(new TcEventEnricher());

        public static void ResetLogConfiguration()
        {
            LOG_CONFIGURATION = new LoggerConfiguration().Enrich.With(new TcEventEnricher());
        }

        public static Serilog.ILogger CreateLogger()
        {
            // Sinks added after this call do not reach the returned logger. Serilog allows
            // CreateLogger once per configuration, so a second call needs ResetLogConfiguration
            // first.
            Serilog.Log.Logger = LOG_CONFIGURATION.CreateLogger();
            return Serilog.Log.Logger;
        }

        public static void AddConsoleSink(Serilog.Events.LogEventLevel level)
        {
            LOG_CONFIGURATION = LOG_CONFIGURATION.WriteTo.Console(outputTemplate: MESSAGE_FORMAT);
            // MinimumLevel applies to the whole configuration rather than to one sink, so the
            // level from the last Add call governs every sink.
            LOG_CONFIGURATION = SetLevel(LOG_CONFIGURATION, level);
        }
        public static FileInfo AddFileSink(string relativeFolder, string baseFileName, int backups, Serilog.Events.LogEventLevel level)
        {
            System.IO.FileInfo result = GetFilePath(relativeFolder, baseFileName, true);
            // Runs before Serilog creates the new timestamped file, so backups counts the new file
            // among those kept.
            DeleteOlderFiles(relativeFolder, baseFileName, backups);
            LOG_CONFIGURATION = LOG_CONFIGURATION.WriteTo.File(result.FullName, outputTemplate: MESSAGE_FORMAT );
            LOG_CONFIGURATION = SetLevel(LOG_CONFIGURATION, level);

            return result;
        }

        public static void AddEventLog(string eventSource, string eventLogName, string manageEventSource, Serilog.Events.LogEventLevel level)
        {
            bool manageSource = false;
            // Only the exact, case-sensitive string "true" enables source management.
            if (manageEventSource.Equals("true"))
            {
                manageSource = true;
            }
            // "." targets the local machine. The level here restricts only this sink, and SetLevel
            // is not called, so the configuration's overall minimum still applies.
            LOG_CONFIGURATION = LOG_CONFIGURATION.WriteTo.EventLog(eventSource, eventLogName, ".", manageSource, MESSAGE_FORMAT, null, level);
        }

        public static FileInfo CreatRollingFileSink(string relativeFolder, string baseFileName, int backups, Serilog.Events.LogEventLevel level)
        {
            System.IO.FileInfo result = GetFilePath(relativeFolder, baseFileName, false);
            // The sink rolls daily, caps each file at 1,073,741,824 bytes (1 GiB) without rolling
            // on size, and keeps backups files; the file name gets Serilog's date suffix per
            // interval.
            LOG_CONFIGURATION = LOG_CONFIGURATION.WriteTo.File(result.FullName, Serilog.Events.LogEventLevel.Verbose, MESSAGE_FORMAT, null, 1024 * 1024 * 1024, null, false, false, null, Serilog.RollingInterval.Day, false, backups);
            LOG_CONFIGURATION = SetLevel(LOG_CONFIGURATION, level);

            return result;
        }

        private static FileInfo GetFilePath(string relativeFolder, string baseFileName, bool withTimeStamp)
        {
            FileInfo fileInfoBaseName = GetFileBase(relativeFolder, baseFileName);
            // The 14-digit local-time stamp is fixed width and starts with the year, so name order
            // matches creation order for DeleteOlderFiles.
            if (withTimeStamp)
                return new FileInfo(fileInfoBaseName.FullName + string.Format("_{0:yyyyMMddHHmmss}", DateTime.Now) + ".log");
            else
                return new FileInfo(fileInfoBaseName.FullName + ".log");
        }
        private static FileInfo GetFileBase(string relativeFolder, string baseFileName)
        {
            // Uses the logging-root variable when set, otherwise a logs folder under USERPROFILE;
            // relativeFolder and baseFileName are appended with backslashes exactly as given.
            string rootValue = System.Environment.GetEnvironmentVariable("SIEMENS_LOGGING_ROOT");
            string logDir = System.Environment.GetEnvironmentVariable("USERPROFILE") + "\\Siemens\\logs";
            string normalizedValue = (!string.IsNullOrEmpty(rootValue)) ? rootValue : logDir;
            normalizedValue = normalizedValue + "\\" + relativeFolder + "\\" + baseFileName;
            return new System.IO.FileInfo(normalizedValue);
        }
        private static LoggerConfiguration SetLevel(Serilog.LoggerConfiguration loggerConfiguration, Serilog.Events.LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal:
                    loggerConfiguration.MinimumLevel.Fatal();
                    break;
                case LogEventLevel.Error:
                    loggerConfiguration.MinimumLevel.Error();
                    break;
                case LogEventLevel.Warning:
                    loggerConfiguration.MinimumLevel.Warning();
                    break;
                case LogEventLevel.Information:
                    loggerConfiguration.MinimumLevel.Information();
                    break;
                case LogEventLevel.Debug:
                    loggerConfiguration.MinimumLevel.Debug();
                    break;
                case LogEventLevel.Verbose:
                    loggerConfiguration.MinimumLevel.Verbose();
                    break;
                // Any value outside the six named levels falls back to Error.
                default:
                    loggerConfiguration.MinimumLevel.Error();
                    break;
            }
            return loggerConfiguration;
        }
		private static void DeleteOlderFiles(string relativeFolder, string baseName, int numKeep)
		{
			System.IO.FileInfo fileInfoBaseName = GetFileBase( relativeFolder, baseName);
			System.IO.DirectoryInfo dirInfo = fileInfoBaseName.Directory;
			if (!dirInfo.Exists) return;
			System.IO.FileInfo[] fileLogs = dirInfo.GetFiles();
			List<string> filesMatching = new List<string> { };
			foreach (System.IO.FileInfo fileLog in fileLogs)
			{
				// Only names beginning with baseName + "_" count, which matches the timestamped
				// files and excludes the rolling sink's base name.
				if (fileLog.Name.StartsWith(baseName + "_"))
					filesMatching.Add(fileLog.FullName);
			}
			filesMatching.Sort();
			// Delete all files except the numKeep number of those
			for (int i = 0; i < filesMatching.Count - numKeep + 1; i++)
			{
				try
				{
					System.IO.File.Delete(filesMatching[i]);
				}
				catch (Exception)
				{
				}
			}
		}

		private class TcEventEnricher : Serilog.Core.ILogEventEnricher
		{
			/// <summary>
			/// Indexed by LogEventLevel's numeric value, from Verbose (0) to Fatal (5). The shorter
			/// names are padded to five characters so columns line up.
			/// </summary>
			private static readonly String[] LEVELS = new String[] { "VRBOSE", "DEBUG", "INFO ", "WARN ", "ERROR", "FATAL" };
			public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
			{
				logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("UtcTimestamp", logEvent.Timestamp.UtcDateTime));
				logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("TcLevel", LEVELS[(int)logEvent.Level]));
                // Get binds an instance to any logging thread that has none, so every event shows
                // the calling thread's current stack tops at the moment of logging.
                logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty("logcorrelation_id", LogCorrelation.Get().ToString()));
			}
		}
	}
}
