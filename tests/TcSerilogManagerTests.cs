/*
 * Tests how TcSerilogManager builds the global Serilog logger from the sinks added before
 * CreateLogger, checking line layout, level text, file placement and cleanup, event log entries
 * and minimum levels. Each test gets its own temporary logging root, named by the
 * SIEMENS_LOGGING_ROOT environment variable, and captures console output in a StringWriter.
 * Dispose flushes the logger, restores the console and deletes the root, so no files or output
 * reach the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Events;
using Xunit;

namespace Teamcenter.Logging.Tests
{
    public class TcSerilogManagerTests : IDisposable
    {
        /// <summary>
        /// Matches the 30-character prefix of every line, for example "2000/01/01-00:00:00.000 UTC
        /// - ", ahead of the level text.
        /// </summary>
        private const string LINE = @"^\d{4}/\d\d/\d\d-\d\d:\d\d:\d\d\.\d{3} UTC - ";
        /// <summary>
        /// A new GUID per test instance keeps each test's files apart from those of any other test
        /// or run.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "tclogs" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter captured = new StringWriter();

        public TcSerilogManagerTests()
        {
            LogCorrelation.Clean();
            TcSerilogManager.ResetLogConfiguration();
            Environment.SetEnvironmentVariable("SIEMENS_LOGGING_ROOT", root);
            // Console output is redirected before any sink is added, so everything the console
            // sink writes lands in captured.
            Console.SetOut(captured);
        }

        public void Dispose()
        {
            // The logger is flushed and closed first so the file sinks finish writing and release
            // their files before the root is deleted.
            Log.CloseAndFlush();
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("SIEMENS_LOGGING_ROOT", null);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private string[] ConsoleLines()
        {
            // Empty entries are dropped, so a trailing newline does not count as an extra line.
            return captured.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Creates an old log under root/logs with dummy content, so the cleanup that adding a sink
        /// performs has files to keep or delete.
        /// </summary>
        private string OldFile(string name)
        {
            string path = Path.Combine(root, "logs", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "old");
            return path;
        }

        [Fact]
        public void ConsoleLinesCarryTimestampLevelAndCorrelation()
        {
            TcSerilogManager.AddConsoleSink(LogEventLevel.Information);
            ILogger logger = TcSerilogManager.CreateLogger();
            Assert.Same(logger, Log.Logger);
            LogCorrelation.Create("Console").SetUserAction("Nav");
            Log.Information("hello {Name}", "world");
            // Single demands exactly one captured line, so an event below Information or a
            // duplicate write would fail here.
            Assert.Matches(LINE + "INFO  - " + Regex.Escape(LogCorrelation.Get().ToString()) + " hello world$", Assert.Single(ConsoleLines()));
        }

        [Fact]
        public void EnricherGivesEachLevelItsText()
        {
            TcSerilogManager.AddConsoleSink(LogEventLevel.Verbose);
            TcSerilogManager.CreateLogger();
            // The levels run from Verbose to Fatal; each line's level text starts at offset 30,
            // after the LINE prefix, and ends before " - -", where the correlation text begins
            // with its own "- ".
            foreach (LogEventLevel level in Enum.GetValues(typeof(LogEventLevel)))
                Log.Write(level, "m");
            Assert.Equal(new[] { "VRBOSE", "DEBUG", "INFO ", "WARN ", "ERROR", "FATAL" },
                ConsoleLines().Select(line => line.Substring(30, line.IndexOf(" - -", 30) - 30)));
        }

        [Fact]
        public void TimestampedFileIsWrittenUnderTheRootAndOldestFilesAreDeleted()
        {
            string oldest = OldFile("app_20000101000000.log");
            string middle = OldFile("app_20000102000000.log");
            string newest = OldFile("app_20000103000000.log");
            string rolling = OldFile("app.log");
            // A keep count of 2 leaves the newest old timestamped file plus the new one and
            // deletes the two older ones; app.log lacks the timestamp pattern and is kept.
            FileInfo file = TcSerilogManager.AddFileSink("logs", "app", 2, LogEventLevel.Information);
            TcSerilogManager.CreateLogger();
            Log.Warning("to file");
            Log.CloseAndFlush();
            Assert.Equal(Path.Combine(root, "logs"), file.DirectoryName);
            Assert.Matches(@"^app_\d{14}\.log$", file.Name);
            Assert.Matches(LINE + "WARN  - .* to file$", File.ReadAllText(file.FullName).TrimEnd());
            Assert.False(File.Exists(oldest) || File.Exists(middle));
            Assert.True(File.Exists(newest) && File.Exists(rolling));
        }

        [Fact]
        public void RollingFileGetsTheDateAndKeepsBackups()
        {
            string oldest = OldFile("roll20000101.log");
            string older = OldFile("roll20000102.log");
            FileInfo file = TcSerilogManager.CreatRollingFileSink("logs", "roll", 2, LogEventLevel.Information);
            TcSerilogManager.CreateLogger();
            Log.Error("rolled");
            Log.CloseAndFlush();
            // The returned name has no date, but the file written carries today's local date
            // before the extension.
            Assert.Equal("roll.log", file.Name);
            string written = Path.Combine(root, "logs", "roll" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Matches(LINE + "ERROR - .* rolled$", File.ReadAllText(written).TrimEnd());
            // With a keep count of 2, only the older of the two dated backups is deleted, leaving
            // it and today's file.
            Assert.False(File.Exists(oldest));
            Assert.True(File.Exists(older));
        }

        [Fact]
        public void EventLogGetsEntriesAtOrAboveItsLevel()
        {
            // GUID-based source and log names keep each run's entries apart from those of earlier
            // runs.
            string source = "TcSource" + Guid.NewGuid().ToString("N");
            string logName = "TcLog" + Guid.NewGuid().ToString("N");
            TcSerilogManager.AddEventLog(source, logName, "true", LogEventLevel.Warning);
            TcSerilogManager.CreateLogger();
            Log.Information("below");
            Log.Warning("warned");
            Log.Fatal("failed");
            Log.CloseAndFlush();
            EventLogEntry[] entries = new EventLog(logName).Entries.Cast<EventLogEntry>().ToArray();
            // Information falls below the Warning minimum and writes nothing, and Fatal appears as
            // an Error entry.
            Assert.Equal(new[] { "Warning", "Error" }, entries.Select(entry => entry.EntryType.ToString()));
            Assert.All(entries, entry => Assert.Equal(source, entry.Source));
            Assert.Matches(LINE + "WARN  - .* warned$", entries[0].Message.TrimEnd());
        }

        [Fact]
        public void OnlyTheExactTrueCreatesAMissingEventSource()
        {
            string source = "TcSource" + Guid.NewGuid().ToString("N");
            // "True" with a capital T does not create the missing source; only the exact lowercase
            // "true" does.
            TcSerilogManager.AddEventLog(source, "TcLog", "True", LogEventLevel.Error);
            Assert.False(EventLog.SourceExists(source));
            TcSerilogManager.AddEventLog(source, "TcLog", "true", LogEventLevel.Error);
            Assert.True(EventLog.SourceExists(source));
        }

        [Fact]
        public void LastAddedLevelGovernsAndUnknownLevelFallsBackToError()
        {
            TcSerilogManager.AddConsoleSink(LogEventLevel.Verbose);
            // The second sink's level replaces the first as the logger's minimum, so Information
            // is off even though a Verbose sink was added.
            TcSerilogManager.AddConsoleSink(LogEventLevel.Warning);
            TcSerilogManager.CreateLogger();
            Assert.False(Log.IsEnabled(LogEventLevel.Information));
            Assert.True(Log.IsEnabled(LogEventLevel.Warning));
            TcSerilogManager.ResetLogConfiguration();
            // 42 names no level, so the minimum falls back to Error and Warning is disabled.
            TcSerilogManager.AddConsoleSink((LogEventLevel)42);
            TcSerilogManager.CreateLogger();
            Assert.False(Log.IsEnabled(LogEventLevel.Warning));
            Assert.True(Log.IsEnabled(LogEventLevel.Error));
        }

        [Fact]
        public void ResetStartsAFreshConfigurationWithNoSinks()
        {
            TcSerilogManager.AddConsoleSink(LogEventLevel.Error);
            TcSerilogManager.ResetLogConfiguration();
            TcSerilogManager.CreateLogger();
            Log.Error("nowhere");
            // After a reset no sink remains, so nothing reaches the console, and the minimum is
            // Serilog's default of Information rather than the Error level added before the reset.
            Assert.True(Log.IsEnabled(LogEventLevel.Information));
            Assert.Equal("", captured.ToString());
        }
    }
}
