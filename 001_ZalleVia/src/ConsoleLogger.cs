/*
 * Writes log messages to the console, dropping any message whose level is above LogLevel. The
 * Error, Warning, Info, Debug and InfoOrError wrappers each pick a fixed level and pass the
 * caller's line, path and member name, captured at their own call site, to Log, which does the
 * filtering.
 */
using System.Runtime.CompilerServices;
using ZalleVia.Interfaces;

namespace ZalleVia
{
    /// <summary>
    /// Log na konsolę w formacie Utils.Log.FormatLogMessage. Poziomy: 1 błąd, 2 ostrzeżenie,
    /// 3 informacja, 4 debug; wypisywane są komunikaty o poziomie nie wyższym niż LogLevel.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>
        /// The default of 4 lets every level through. For example, SetLogLevel(2) keeps levels 1
        /// and 2 and drops Info and Debug.
        /// </summary>
        public int LogLevel { get; set; } = 4;

        public void Log(object sender, string message, int logLevel = 1, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            if (logLevel <= LogLevel)
            {
                Console.Write(Utils.Log.FormatLogMessage(sender, message, logLevel, line, path, name));
            }
        }

        public void SetLogLevel(int logLevel)
        {
            LogLevel = logLevel;
        }

        public void Error(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            Log(this, message, 1, line, path, name);
        }

        public void Warning(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            Log(this, message, 2, line, path, name);
        }

        public void Info(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            Log(this, message, 3, line, path, name);
        }

        public void Debug(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            Log(this, message, 4, line, path, name);
        }

        public void InfoOrError(string message = "", bool error = false, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null)
        {
            Log(this, message, error ? 1 : 3, line, path, name);
        }

        /// <summary>
        /// Only the exception's message is written, with no stack trace. Because Error is called
        /// from here without caller arguments, the logged location is this method, not the place
        /// that threw.
        /// </summary>
        public void LogException(Exception e, string prefix = "")
        {
            Error(prefix + e.Message);
        }
    }
}
