/*
 * Implements the logging interface over an NLog logger named "logfile" and sends each message to
 * the console, the file log, or both. Every level method takes the same path. Empty text is
 * dropped, and Trace and Debug are also dropped unless their mode flag is set. The text is then
 * stamped with thread and time and printed unstamped to the console in a level colour when asked.
 * Finally the method either stops when WriteOnlyToConsole is set or hands the stamped text to
 * NLog. Warn, Error and Fatal raise the shared counters before the output step.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace O365VoicemailExport.Lib
{
    public class LoggingNlog : ILogging
    {

        private readonly Logger _logger;

        public string ApplicationName { get; private set; }

        public bool DebugMode { get; set; }

        public bool TraceMode { get; set; }

        public bool ReflectAllToConsole { get; set; }

        public bool WriteOnlyToConsole { get; set; }

        public int WarningCount { get; set; }

        public int ErrorCount { get; set; }


        public LoggingNlog()
        {

            DebugMode = false;

            TraceMode = false;

            ReflectAllToConsole = false;

            WriteOnlyToConsole = false;

            // Takes the running executable's file name without its extension, so a process started
            // from Tool.exe gives "Tool".
            ApplicationName = Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);

            // File output only appears if the NLog configuration routes this logger name to a
            // target. GetCurrentLogFile looks up a target by the same name.
            _logger = LogManager.GetLogger("logfile");
        }


        private string FormatLogString(string pLogString, bool pIncludeTimestamp = true)
        {
            if (pIncludeTimestamp)
            {
                // Thread IDs are padded to three digits and HH is the 24-hour hour, so thread 7 at
                // 14:05:09 gives "[Thread 007]" and a time of "14:05:09".
                pLogString = string.Format("[Thread {0:000}], [{1:yy/MM/dd HH:mm:ss}], {2}",
                    Thread.CurrentThread.ManagedThreadId,
                    DateTime.Now,
                    pLogString);
            }
            return pLogString;
        }


        public void Trace(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true)
        {
            // Trace is gated by TraceMode alone; neither ReflectAllToConsole nor pWriteToConsole
            // can force it through.
            if (!TraceMode)
                return;

            if (string.IsNullOrEmpty(pLogString))
                return;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            // The single | on two bools gives the same result as ||. The console gets the raw
            // pLogString, not logString, so console lines never carry the thread and time prefix.
            if (ReflectAllToConsole | pWriteToConsole)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(pLogString);
            }

            // When WriteOnlyToConsole is set and no console output was requested, the message is
            // written nowhere.
            if (WriteOnlyToConsole)
                return;

            _logger.Trace(logString);
        }

        public void Debug(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true)
        {
            // Same gate as Trace but on DebugMode. LogMethodEntry, LogMethodExit and
            // EwsTraceListener all route through here, so they stay silent unless DebugMode is
            // set.
            if (!DebugMode)
                return;

            if (string.IsNullOrEmpty(pLogString))
                return;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            if (ReflectAllToConsole | pWriteToConsole)
            {
                Console.ForegroundColor = ConsoleColor.Blue;
                Console.WriteLine(pLogString);
            }

            if (WriteOnlyToConsole)
                return;

            _logger.Debug(logString);
        }

        public void Info(string pLogString, bool pWriteToConsole = false, bool pIncludeTimestamp = true, ConsoleColor pConsoleColor = ConsoleColor.Gray)
        {
            // Info has no mode gate and lets the caller choose the console colour, gray by
            // default.
            if (string.IsNullOrEmpty(pLogString))
                return;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            if (ReflectAllToConsole | pWriteToConsole)
            {
                Console.ForegroundColor = pConsoleColor;
                Console.WriteLine(pLogString);
            }

            if (WriteOnlyToConsole)
                return;

            _logger.Info(logString);
        }

        public void Warn(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true)
        {
            if (string.IsNullOrEmpty(pLogString))
                return;

            // The count rises before any output decision, so dropped warnings are still counted.
            WarningCount++;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            if (ReflectAllToConsole | pWriteToConsole)
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine(pLogString);
            }

            if (WriteOnlyToConsole)
                return;

            _logger.Warn(logString);
        }

        public void Error(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true)
        {
            if (string.IsNullOrEmpty(pLogString))
                return;

            ErrorCount++;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            if (ReflectAllToConsole | pWriteToConsole)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(pLogString);
            }

            if (WriteOnlyToConsole)
                return;

            _logger.Error(logString);
        }

        public void Fatal(string pLogString, bool pWriteToConsole = true, bool pIncludeTimestamp = true)
        {
            if (string.IsNullOrEmpty(pLogString))
                return;

            // Fatal shares ErrorCount with Error, so ErrorCount is the total of both levels.
            ErrorCount++;

            var logString = FormatLogString(pLogString, pIncludeTimestamp);

            if (ReflectAllToConsole | pWriteToConsole)
            {
                // Fatal prints in the same DarkYellow as Warn, not the red used by Error.
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine(pLogString);
            }

            if (WriteOnlyToConsole)
                return;

            _logger.Fatal(logString);
        }


        public string GetCurrentLogFile()
        {
            //This should be called on the fly since the log file name may have been changed.
            NLog.Targets.FileTarget logfile = (NLog.Targets.FileTarget)LogManager.Configuration.FindTargetByName("logfile");
            // Returns an empty string when no target is named "logfile". The cast throws
            // InvalidCastException if such a target exists but is not a FileTarget.
            if (logfile == null) return "";
            var eventInfo = new LogEventInfo { TimeStamp = DateTime.Now };
            // FileName is a layout, so rendering it against an event stamped with the current time
            // resolves any time-based parts to now.
            return logfile.FileName.Render(eventInfo);
        }


        public void LogMethodEntry(string pMethodName, object pClass)
        {
            // A string argument is used as the class name itself, so static callers can pass a
            // name. Any other object reports its runtime type name. A null pClass throws
            // NullReferenceException here.
            string className = pClass is string ? pClass.ToString() : pClass.GetType().Name;
            Debug(string.Format("[DEBUG] entering {0} on {1}", pMethodName, className));
        }

        public void LogMethodExit(string pMethodName, object pClass)
        {
            // As in LogMethodEntry, a string pClass is used as the class name itself.
            Debug(string.Format("[DEBUG] exiting {0} on {1}", pMethodName, pClass is string ? pClass.ToString() : pClass.GetType().Name));
        }

    }
}
