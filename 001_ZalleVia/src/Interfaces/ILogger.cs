/*
 * Declares a logging contract with a numeric level setting and per-level methods; the caller's
 * line, file path and member name are filled in at each call site through the caller-info
 * attributes.
 */
using System;
using System.Runtime.CompilerServices;

namespace ZalleVia.Interfaces;

public interface ILogger
{
    int LogLevel { get; set; }

    /// <summary>
    /// logLevel defaults to 1; leave line, path and name unset so the call site's values replace
    /// the -1 and null defaults.
    /// </summary>
    void Log(object sender, string message, int logLevel = 1, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);
    void SetLogLevel(int logLevel);

    void Error(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);

    void Warning(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);

    void Info(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);

    void Debug(string message = "", [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);

    void InfoOrError(string message = "", bool error = false, [CallerLineNumber] int line = -1, [CallerFilePath] string path = null, [CallerMemberName] string name = null);

    /// <summary>
    /// Takes no caller-info parameters, unlike the message methods above.
    /// </summary>
    void LogException(Exception e, string prefix = "");

}
