/*
 * Defines the logging contract, with a settable level threshold and Log overloads that combine a
 * message, a level, an exception and a forceLogging flag, plus the LogLevel enum.
 */
using System;

namespace NorraTix
{
    public interface ILogWriter
    {
        void SetLoggingLevel(LogLevel pLoggingLevel);
        void Log(String msg, LogLevel msgLevel);
        void Log(String msg, Exception ex);
        void Log(Exception ex);
        void Log(String msg, LogLevel msgLevel, Exception ex);
        void Log(String msg, LogLevel msgLevel, Exception ex, bool forceLogging);
    }

    /// <summary>
    /// Apart from None, each value is a distinct power of two.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        EntryExit = 1,
        Trace = 2,
        Info = 4,
        Error = 8,
        All = 16,
        Warn = 32,
        Debug = 64
    }
}
