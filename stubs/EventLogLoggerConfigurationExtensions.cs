/*
 * Stand-in for the Serilog.Sinks.EventLog package, which no package registry here serves. It holds
 * only the extension that TcSerilogManager.AddEventLog calls and writes each event through
 * System.Diagnostics.EventLog (under Mono, its local file-backed event log).
 */
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog
{
    /// <summary>
    /// Registers the event source only when manageEventSource is true and it is missing, then adds
    /// a sink that writes each event, formatted by the output template, as one EventLog entry:
    /// Error and Fatal as Error, Warning as Warning, every other level as Information.
    /// </summary>
    public static class EventLogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source, string logName, string machineName, bool manageEventSource, string outputTemplate, IFormatProvider formatProvider, LogEventLevel restrictedToMinimumLevel)
        {
            if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source, machineName))
                System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName) { MachineName = machineName });
            ITextFormatter formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            return loggerConfiguration.Sink(new EventLogSink(new System.Diagnostics.EventLog(logName, machineName, source), formatter), restrictedToMinimumLevel);
        }

        private class EventLogSink : ILogEventSink
        {
            private readonly System.Diagnostics.EventLog eventLog;
            private readonly ITextFormatter formatter;

            public EventLogSink(System.Diagnostics.EventLog eventLog, ITextFormatter formatter)
            {
                this.eventLog = eventLog;
                this.formatter = formatter;
            }

            public void Emit(LogEvent logEvent)
            {
                StringWriter text = new StringWriter();
                formatter.Format(logEvent, text);
                EventLogEntryType type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                    : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
                eventLog.WriteEntry(text.ToString(), type);
            }
        }
    }
}
