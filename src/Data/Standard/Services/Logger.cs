/*
 * Static logger that sends each message to the Windows Application event log, filtered by
 * LogLevelFilter, and appends it unfiltered to Log.txt in FallbackLogFolder. ApplicationName and
 * FallbackLogFolder must be set before logging for either target to work, and failures in either
 * target are swallowed, so logging never throws to callers. Exceptions are formatted by walking
 * the outer exception and its inner chain, keeping only stack frames whose declaring namespace
 * contains one of the fragments in ownNameSpaces.
 */
namespace Data.Standard.Services;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Data.Standard.Models;

/// <summary>
/// Wrapper for logging messages to one or multiple log levels.
/// Levels are log name, warning, info, debug, critical, error, exception.
///
/// Example:
///         Logger.LogError("error log");
///         Logger.LogInfo("Info log");
///         Logger.ClearLogFile();
/// </summary>
public static class Logger
{
    private static readonly string LogFileName = "Log.txt";

    /// <summary>
    /// Fragments are matched as substrings of the lower-cased namespace, so data also matches
    /// System.Data and keeps its frames.
    /// </summary>
    private static string[] ownNameSpaces =
        {
            // can be cut from "Seldavex.Web.Standard.Services" to for example "seldavex"
            "seldavex",
            // can be cut from "Home.Web.Standard.Services" to for example "home"
            "home",

            // DrasaTra exe should send logs to its own log file
            "drasatra",

            // agent exe should send logs to its own log file
            "buildserveragent",

            "data"
        };

    public static string ApplicationName { get; set; }
    /// <summary>
    /// While null, nothing is written to the file.
    /// </summary>
    public static string FallbackLogFolder { get; set; } = null;
    /// <summary>
    /// Checked with HasFlag, so the default lets only Error through; Error | Information would also
    /// let info messages reach the event log.
    /// </summary>
    public static EventLogEntryType LogLevelFilter { get; set; } = EventLogEntryType.Error;

    /// <summary>
    /// The event log comes first; the file receives every level regardless of the filter.
    /// </summary>
    public static void Log(string message, EventLogEntryType logType)
    {
        LogToEventLog(message, logType);
        LogToFallbackLogFile(message, logType);
    }

    public static void LogInfo(string message)
    {
        Log(message, EventLogEntryType.Information);
    }

    public static void LogError(string message)
    {
        Log(message, EventLogEntryType.Error);
    }

    public static void LogException(System.Exception ex, string message = null)
    {
        // A verification exception is logged as two entries, message and Result, without a stack
        // trace, and the message argument is not used in that case.
        var seldavexFileVerificationEx = ex as SeldavexFileVerificationException;

        // Can not be shortend  becuase result object has to be shown also
        if (seldavexFileVerificationEx != null)
        {
            LogError(seldavexFileVerificationEx.Message);
            LogError($"Certificate verification log: {seldavexFileVerificationEx.Result.ToString()}");
        }
        else
        {
            // A null message concatenates as empty, so the entry starts with a newline.
            LogError(message + Environment.NewLine + GetShorterExceptionMsg(ex));
        }
    }

    public static void ClearLogFile()
    {
        try
        {
            if (!string.IsNullOrEmpty(FallbackLogFolder))
            {
                // Truncates the log file; a missing folder or any I/O error is ignored.
                System.IO.File.WriteAllText(Path.Combine(FallbackLogFolder, LogFileName), "");
            }
        }
        catch
        {
            /* no-op */
        }
    }

    private static void LogToEventLog(string message, EventLogEntryType logType)
    {
        if (LogLevelFilter.HasFlag(logType))
        {
            try
            {
                // If the source cannot be checked or created, the event log is skipped without any
                // note in the file.
                if (CreateSourceIfNotExist(ApplicationName))
                {
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = ApplicationName;
                        eventLog.WriteEntry(message, logType);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Writes to the file directly instead of through Log, so a failing event log
                // cannot call back into itself.
                LogToFallbackLogFile("Failed to log to EventLog: " + ex.Message, EventLogEntryType.Error);
            }
        }
    }

    private static void LogToFallbackLogFile(string message, EventLogEntryType logType)
    {
        try
        {
            // The folder is never created here; a missing folder turns file logging off.
            if (string.IsNullOrEmpty(FallbackLogFolder) || !Directory.Exists(FallbackLogFolder))
            {
                return;
            }

            var logFile = Path.Combine(FallbackLogFolder, LogFileName);

            StringWriter log = new StringWriter();
            // Produces a header such as INFORMATION at the current time, and the two blank lines
            // separate entries.
            log.WriteLine(string.Format("{0} at {1}", logType.ToString().ToUpper(), DateTime.Now));
            log.WriteLine(message);

            log.WriteLine();
            log.WriteLine();

            System.IO.File.AppendAllText(logFile, log.ToString());
        }
        catch
        {
            /* no-op */
        }
    }

    private static bool CreateSourceIfNotExist(string sourceName)
    {
        try
        {
            // Any exception here, such as lacking rights to create a source, makes the method
            // return false.
            if (!EventLog.SourceExists(sourceName))
            {
                EventLog.CreateEventSource(sourceName, "Application");
            }

            return true;
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// Format exception to print in log with stacktrace
    /// </summary>
    /// <param name="originalEx"> exception for details</param>
    /// <returns>string exception message with stacktrace</returns>
    private static string GetShorterExceptionMsg(System.Exception originalEx)
    {
        var sb = new StringBuilder();
        var ex = originalEx;
        try
        {
            // Covers at most ten exceptions, the outer one plus nine inner ones; the first inner
            // one is headed Inner exception: 1.
            for (int i = 0; i < 10; i++)
            {
                sb.AppendLine("\t Message:" + ex.Message);
                StackTrace st = new StackTrace(ex, true);
                sb.Append(GetShortenedStack(st));

                if (ex.InnerException == null)
                {
                    break;
                }

                sb.AppendLine("Inner exception: " + (i + 1).ToString());
                ex = ex.InnerException;
            }
        }
        catch
        {
            /* no-op */
        }

        // Only reached when the first append failed, for example because reading the message
        // threw.
        if (sb.Length == 0 && originalEx != null)
        {
            return "Failed to build exception text " + originalEx.StackTrace;
        }

        return sb.ToString();
    }


    /// <summary>
    /// Takes calls that has form of uniqueFunctionCall.DAL.Controllers.UniqueFunctionCall
    /// and cuts it to UniqueFunctionCall
    /// </summary>
    /// <param name="stack"> stacktrace</param>
    /// <returns>short text</returns>
    private static string GetShortenedStack(StackTrace stack)
    {
        var indent = "\t";
        StringBuilder shortenedStackTrace = new StringBuilder();
        if (stack.FrameCount > 0)
        {
            StackFrame[] stackFrame = stack.GetFrames();
            if (stackFrame != null)
            {
                foreach (StackFrame frame in stackFrame)
                {
                    MethodBase methodBase = frame.GetMethod();

                    if (methodBase.DeclaringType == null)
                    {
                        continue;
                    }

                    bool ownNamespaceFound = IsSupportedNameSpace(methodBase.DeclaringType.Namespace);

                    if (ownNamespaceFound == false)
                    {
                        continue;
                    }

                    // Each frame becomes a tab, the method name with parameter names, then file,
                    // line and column; without symbol files the file name is empty and the line is
                    // 0.
                    shortenedStackTrace.AppendLine(indent + methodBase.Name + "(" + string.Join(", ", methodBase.GetParameters().Select(x => x.Name)) + ") --- " + frame.GetFileName() + " (" + frame.GetFileLineNumber() + " [" + frame.GetFileColumnNumber() + "])");
                }
            }
        }
        return shortenedStackTrace.ToString();
    }

    private static bool IsSupportedNameSpace(string Name)
    {
        if (string.IsNullOrEmpty(Name))
        {
            return false;
        }

        // Lower-cased so the lower-case fragments match regardless of case.
        Name = Name.ToLower();

        for (int x = 0; x < ownNameSpaces.Length; x++)
        {
            if (Name.Contains(ownNameSpaces[x]) == true)
            {
                return true;
            }
        }

        return false;
    }
}
