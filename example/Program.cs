/*
 * Example caller: configures the global logger with every sink, takes its correlation context from
 * the environment (or a session suffix given as the only argument), logs while pushing and popping
 * a user action and a request ID, and hands the context to a second thread as a legacy ID.
 */
using System;
using System.IO;
using System.Threading;
using Serilog;
using Serilog.Events;

namespace Teamcenter.Logging.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcSerilogManager.AddConsoleSink(LogEventLevel.Debug);
            FileInfo file = TcSerilogManager.AddFileSink("example", "example", 3, LogEventLevel.Debug);
            FileInfo rollingFile = TcSerilogManager.CreatRollingFileSink("example", "rolling", 3, LogEventLevel.Debug);
            TcSerilogManager.AddEventLog("TcExample", "Application", "true", LogEventLevel.Warning);
            TcSerilogManager.CreateLogger();
            Console.WriteLine("File log: " + file.FullName);
            Console.WriteLine("Rolling file log: " + rollingFile.FullName);

            bool fromParent = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_REQUEST_ID))
                || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_USER_ACTION))
                || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LogCorrelation.ENV_VAR_SESSION_ID));
            LogCorrelation correlation = fromParent ? LogCorrelation.CreateFromParent() : LogCorrelation.Create(args.Length > 0 ? args[0] : "");
            Log.Information("Example started");

            correlation.SetUserAction("Navigate");
            Log.Debug("User action pushed");
            correlation.SetRequestID();
            Log.Warning("Request {RequestID} in progress", correlation.RequestID);

            string legacyID = correlation.GetLegacyID();
            Thread worker = new Thread(() =>
            {
                LogCorrelation.CreateFromLegacyID(legacyID);
                Log.Error("Worker thread continues legacy ID {LegacyID}", legacyID);
            });
            worker.Start();
            worker.Join();

            correlation.ClearRequestID();
            correlation.ClearUserAction();
            Log.Information("Example finished");
            Log.CloseAndFlush();
        }
    }
}
