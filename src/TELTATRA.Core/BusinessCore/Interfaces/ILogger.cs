/*
 * Declares the logging calls. Log takes an entry type plus either literal text or a format with
 * arguments, each with or without an event id. LogTrace, LogStart and LogFinish mark points in the
 * caller's flow, and LogException records an exception, optionally with text. Each call that names
 * its source can be told how many of the caller's own frames to skip.
 */
using System;
using TELTATRA.BusinessCore.Enumerations;

namespace TELTATRA.BusinessCore.Interfaces
{
    /// <summary>
    /// Writes log entries. <c>externalStackLevel</c> counts the caller's own frames to skip when
    /// the entry names its source.
    /// </summary>
    public interface ILogger
    {
        void Log(LogType type, string message);
        void Log(LogType type, string messageFormat, params object[] args);
        void Log(LogType type, int externalStackLevel, string messageFormat, params object[] args);
        /// <summary>
        /// The event id comes before the text in every overload that takes one.
        /// </summary>
        void Log(LogType type, int externalStackLevel, int eventId, string messageFormat, params object[] args);
        void Log(LogType type, int externalStackLevel, string information);
        void Log(LogType type, int externalStackLevel, int eventId, string information);
        /// <summary>
        /// LogTrace, LogStart and LogFinish need no text, and externalStackLevel defaults to 0.
        /// </summary>
        void LogTrace(int externalStackLevel = 0);
        void LogTrace(int externalStackLevel, int eventId);
        void LogTrace(int externalStackLevel, int eventId, string message);
        void LogStart(int externalStackLevel = 0);
        void LogFinish(int externalStackLevel = 0);
        /// <summary>
        /// The exception overloads follow the same shapes as Log: no text, an event id, a format
        /// with arguments, or literal text.
        /// </summary>
        void LogException(Exception ex, int externalStackLevel = 0);
        void LogException(Exception ex, int externalStackLevel, int eventId);
        void LogException(Exception ex, int externalStackLevel, string messageFormat, params object[] args);
        void LogException(Exception ex, int externalStackLevel, int eventId, string messageFormat, params object[] args);
        void LogException(Exception ex, int externalStackLevel, string information);
        void LogException(Exception ex, int externalStackLevel, int eventId, string message);
    }
}
