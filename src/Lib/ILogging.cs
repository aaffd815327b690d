/*
 * Defines the logging contract that LoggingNlog implements: mode flags, warning and error
 * counters, a log-file lookup and six level methods sharing one parameter shape.
 */
using System;

namespace O365VoicemailExport.Lib
{
    public interface ILogging
    {
        bool DebugMode { get; set; }
        bool TraceMode { get; set; }

        int ErrorCount { get; set; }

        int WarningCount { get; set; }

        string GetCurrentLogFile();

        /// <summary>
        /// Defaults declared here apply to calls made through ILogging. Trace, Debug and Info skip
        /// the console by default, while Warn, Error and Fatal print to it.
        /// </summary>
        void Trace(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true);

        void Debug(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true);

        void Info(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true, ConsoleColor pConsoleColor = ConsoleColor.Gray);

        void Warn(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true);

        void Error(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true);

        void Fatal(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true);

    }
}
