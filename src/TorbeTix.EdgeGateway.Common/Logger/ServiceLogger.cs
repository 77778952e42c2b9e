using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TorbeTix.EdgeGateway.Common.Logger
{
    using TELTATRA.BusinessCore.Interfaces;
    using System;
    using System.Reflection;
    using TELTATRA.BusinessCore.Enumerations;
    using TELTATRA.StringResourceCore.Resources;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;

    using TELTATRA.BusinessCore.Extensions;

    /// <summary>
    /// Provides an interface for all services to use when logging.
    /// </summary>
    public partial class ServiceLogger : IServiceLogger
    {
        #region Private Data
        /// <summary>
        /// Contains all the redacted items
        /// </summary>
        private static readonly List<string> RedactedItemCollection = new List<string>();

        /// <summary>
        /// The global lock for the log file.
        /// </summary>
        /// <remarks>
        /// Due to being static the locks need to be too.
        /// </remarks>
        private static readonly object _logFileLock = new object();

        /// <summary>
        /// _appSettings of the application, used for retrieving specific configuration for the logger.
        /// </summary>
        private static IBaseSettings _appSettings;

        /// <summary>
        /// _loggingLevels is an enumerable list for different situations that log can be written.
        /// </summary>
        private static LoggingLevel _loggingLevels;

        /// <summary>
        /// _logSinks contains information about where to write logs. Such as Log Destinations Flat file, Event Viewer, Console.
        /// </summary>
        private static LogSinks _logSinks;

        /// <summary>
        /// _messageHeader contains Header for an information that written.
        /// </summary>
        private static string _messageHeader;

        /// <summary>
        /// _messageFooter contains Footer for an information that written
        /// </summary>
        private static string _messageFooter;

        /// <summary>
        /// Describes the index of internal stack level.
        /// </summary>
        private const int INTERNAL_STACK_LEVEL = 3;

        /// <summary>
        /// _log is an instance of System event logs that contains log information to use Event viewer tool.
        /// </summary>
        private static EventLog _log;

        /// <summary>
        /// _logFileName contains location of log file.
        /// </summary>
        private static string _logFileName;

        /// <summary>
        /// _logFileMaxSize contains maximum size of log file.
        /// </summary>
        private static int _logFileMaxSize;
        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a new redacted item to be redacted from logs
        /// </summary>
        /// <param name="redactedItem">the redacted item</param>
        public void AddToRedactedList(string redactedItem)
        {
            // Null, empty and duplicate entries are skipped, so each secret is listed once and an
            // empty string never matches every message.
            lock (RedactedItemCollection)
            {
                if (!string.IsNullOrEmpty(redactedItem) && !RedactedItemCollection.Contains(redactedItem))
                {
                    RedactedItemCollection.Add(redactedItem);
                }
            }
        }

        /// <summary>
        /// Removes a  redacted item to be redacted from logs
        /// </summary>
        /// <param name="redactedItem">the redacted item</param>
        public void RemoveFromRedactedList(string redactedItem)
        {
            // Removing an item that is not listed does nothing.
            lock (RedactedItemCollection)
            {
                RedactedItemCollection.Remove(redactedItem);
            }
        }

        ///<inheritdoc />
        public void Log(LogType type, string message) => Log(type, 1, 0, message);

        ///<inheritdoc />
        public void Log(LogType type, string messageFormat, params object[] args) => Log(type, 1, 0, messageFormat, args);

        ///<inheritdoc />
        public void Log(LogType type, int externalStackLevel, string messageFormat, params object[] args) => Log(type, externalStackLevel.SafeIncrement(), 0, messageFormat, args);

        ///<inheritdoc />
        public void Log(LogType type, int externalStackLevel, int eventId, string messageFormat, params object[] args)
        {
            var message = messageFormat;
            try
            {
                // If the format string and arguments do not match, the unformatted text is logged
                // instead of losing the message.
                message = string.Format(messageFormat, args);
            }
            catch (Exception)
            {
                // Stack level 0 and a fixed event id 912 mark the format failure; this call
                // reports it once and does not recurse through the formatting overload.
                Log(LogType.Information, 0, 912, $"String format exception for {messageFormat} with args {args?.Length}");
            }

            // Each forwarding overload adds one stack level so the caller frame, not the overload
            // chain, is reported as the method name.
            Log(type, externalStackLevel.SafeIncrement(), eventId, message);
        }

        ///<inheritdoc />
        public void Log(LogType type, int externalStackLevel, string information) => Log(type, externalStackLevel.SafeIncrement(), 0, information);

        ///<inheritdoc />
        public void Log(LogType type, int externalStackLevel, int eventId, string information) => DoLog(type, externalStackLevel.SafeIncrement(), eventId, information);

        /// <summary>
        /// Does the log.
        /// </summary>
        /// <param name="type">Type of log.</param>
        /// <param name="externalStackLevel">Stack level where we started.</param>
        /// <param name="eventId">The event identifier.</param>
        /// <param name="information">The information.</param>
        public static void DoLog(LogType type, int externalStackLevel, int eventId, string information)
        {
            // Filtering happens before redaction so suppressed types cost no string work.
            if (!CanLogType(type))
            {
                return;
            }

            try
            {
                // Every registered item is replaced case-insensitively with the display
                // placeholder, so a secret appears in no sink in any casing. A copy taken under the
                // lock is walked, so other threads may add or remove items meanwhile.
                string[] redactedItems;
                lock (RedactedItemCollection)
                {
                    redactedItems = RedactedItemCollection.ToArray();
                }

                foreach (var item in redactedItems.Where(item => !string.IsNullOrEmpty(item)))
                {
                    if (information.Contains(item, StringComparison.OrdinalIgnoreCase))
                    {
                        information = information.Replace(item, StringResources.Label_DisplayedPassword, StringComparison.OrdinalIgnoreCase);
                    }
                }

                DoLog(type, externalStackLevel, information, eventId);
            }
            catch (Exception ex)
            {
                // Only failures while logging an error are rethrown, wrapped with the original
                // text; failures for other types are dropped silently.
                if (type == LogType.Error)
                {
                    throw new Exception($"Failed to Log Error message. {Environment.NewLine} [{information}]", ex);
                }
            }
        }

        ///<inheritdoc />
        public void LogTrace(int externalStackLevel = 0) => Log(LogType.Trace, externalStackLevel.SafeIncrement(), "LogTrace");

        ///<inheritdoc />
        public void LogTrace(int externalStackLevel, int eventId) => Log(LogType.Trace, externalStackLevel.SafeIncrement(), eventId, "LogTrace");

        ///<inheritdoc />
        public void LogTrace(int externalStackLevel, int eventId, string message) => Log(LogType.Trace, externalStackLevel.SafeIncrement(), eventId, message);

        ///<inheritdoc />
        public void LogStart(int externalStackLevel = 0) => Log(LogType.Trace, externalStackLevel.SafeIncrement(), "Beginning Execution");

        ///<inheritdoc />
        public void LogFinish(int externalStackLevel = 0) => Log(LogType.Trace, externalStackLevel.SafeIncrement(), "Completing Execution");

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel = 0) => LogException(ex, externalStackLevel.SafeIncrement(), string.Empty);

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel, int eventId) => LogException(ex, externalStackLevel.SafeIncrement(), eventId, string.Empty);

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel, string messageFormat, params object[] args) => LogException(ex, externalStackLevel.SafeIncrement(), 0, messageFormat, args);

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel, int eventId, string messageFormat, params object[] args)
        {
            var message = messageFormat;
            try
            {
                message = string.Format(messageFormat, args);
            }
            catch (Exception)
            {
                Log(LogType.Information, 0, 912, $"String format exception for {messageFormat} with args {args?.Length}");
            }
            LogException(ex, externalStackLevel.SafeIncrement(), eventId, message);
        }

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel, string information) => LogException(ex, externalStackLevel.SafeIncrement(), 0, information);

        ///<inheritdoc />
        public void LogException(Exception ex, int externalStackLevel, int eventId, string message) => DoLogException(ex, externalStackLevel.SafeIncrement(), eventId, message);

        #endregion

        #region Private Methods

        /// <summary>
        /// Does the exception logging.
        /// </summary>
        /// <param name="ex">EX.</param>
        /// <param name="externalStackLevel">The methods number of "stack levels" to retrieve the name from.</param>
        /// <param name="eventId">The event identifier.</param>
        /// <param name="message">The message.</param>
        private static void DoLogException(Exception ex, int externalStackLevel, int eventId, string message)
        {
            if (ex == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(message))
            {
                message += Environment.NewLine;
            }

            // Exception.ToString appends type, message, inner exceptions and stack trace after the
            // caller's text.
            message += ex;
            // Exceptions are always logged as Error, whatever the caller's intent.
            DoLog(LogType.Error, externalStackLevel.SafeIncrement(), eventId, message);
        }

        /// <summary>
        /// Base method called to do all of the logging.
        /// </summary>
        /// <remarks>This needs to stay internal because it's static and so all instances share the same logger implementation.</remarks>
        /// <param name="type">The type.</param>
        /// <param name="externalStackLevel">The methods number of "stack levels" to retrieve the name from.</param>
        /// <param name="message">The message.</param>
        /// <param name="eventId">The event identifier.</param>
        private static void DoLog(
            LogType type, int externalStackLevel, string message, int eventId)
        {
            var logMessage = ConstructLogMessage(type, externalStackLevel, eventId, message);

            // An empty result means nothing is written to any sink.
            if (string.IsNullOrEmpty(logMessage))
            {
                return;
            }

            // The sink order is console, event log, then file; an exception from an earlier sink
            // stops the later ones and reaches the catch in the public DoLog.
            WriteToConsole(logMessage);
            WriteToEventLog(logMessage, type, eventId);
            WriteToLogFile(logMessage);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Constructs the log message using all available information.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="externalStackLevel">The methods number of "stack levels" to retrieve the name from.</param>
        /// <param name="eventId">Indicates where the log call is from.</param>
        /// <param name="message">The message from the caller.</param>
        /// <returns>A string for the log message constructed from the parameters and various sources.</returns>
        private static string ConstructLogMessage(LogType type, int externalStackLevel, int eventId, string message)
        {
            var logMessage = string.Empty;

            #region Get Thread ID

            // The hash is computed but never used in the message.
            try
            {
                // Grabbing the hash is a little slow, but gives us a good way to distinguish between threads
                // ReSharper disable RedundantAssignment
                var hash = Thread.CurrentThread.GetHashCode();
                // ReSharper restore RedundantAssignment
            }
            catch (Exception)
            {
            }
            #endregion

            #region Get Method Name
            // A negative level skips caller lookup, and the message falls back to the timestamp
            // prefix below.
            if (externalStackLevel >= 0)
            {
                // The offset covers the logger's own frames between the public entry point and
                // this method. For example, a caller passing 1 reads frame 4.
                externalStackLevel += INTERNAL_STACK_LEVEL;

                try
                {
                    var stack = new StackTrace();
                    var caller = stack.GetFrame(externalStackLevel)?.GetMethod();
                    if (null != caller)
                    {
                        logMessage =
                            $"{caller.ReflectedType?.Name ?? "null"}.{caller.Name}:{Environment.NewLine}";
                    }

                    // Do we wrap around?
                    // If we're in an async delegate method we need to go up a few levels
                    if (caller?.ReflectedType?.Name.StartsWith("<", StringComparison.Ordinal) == true ||
                        caller?.ReflectedType?.Namespace?.StartsWith("TorbeTix", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        externalStackLevel = externalStackLevel.SafeIncrement();
                        caller = stack.GetFrame(externalStackLevel)?.GetMethod();
                        // The walk stops at the end of the stack or after 300 frames, whichever
                        // comes first.
                        while (caller != null && 
                               (caller.ReflectedType?.Name.StartsWith("<", StringComparison.Ordinal) == true ||
                               caller.ReflectedType?.Namespace?.StartsWith("TorbeTix", StringComparison.OrdinalIgnoreCase) == false) && 
                               stack.FrameCount > externalStackLevel && externalStackLevel < 300)
                        {
                            externalStackLevel = externalStackLevel.SafeIncrement();
                            caller = stack.GetFrame(externalStackLevel)?.GetMethod();
                        }

                        if (null != caller)
                        {
                            // When the walk runs, both the first frame and the resolved frame are
                            // written as two header lines.
                            logMessage +=
                                $"{caller.ReflectedType?.Name ?? "null"}.{caller.Name}:{Environment.NewLine}";
                        }
                    }

                    logMessage += message;
                }
                catch (Exception)
                {
                    // Any reflection failure clears the partial header, so the timestamp fallback
                    // below is used.
                    logMessage = string.Empty;
                }
            }
            #endregion

            #region Construct the Log message
            // The empty case means no caller name was found, so the local short time is used
            // instead.
            if (string.IsNullOrEmpty(logMessage))
            {
                // Grab what time it is and put it in front with a dash
                logMessage = DateTime.Now.ToLocalTime().ToShortTimeString() + " - " + message;
            }

            // Example: Warning with event 5 gives "***** WARNING *****", then "Event: 5", then the
            // body and a trailing newline.
            logMessage =
                $"***** {type.ToString().ToUpperInvariant()} *****{Environment.NewLine}Event: {eventId}{Environment.NewLine}{logMessage}{Environment.NewLine}";
            #endregion
            return logMessage;
        }

        /// <summary>
        /// Gets the event log entry type.
        /// </summary>
        /// <param name="type">The type of event to log.</param>
        /// <returns>The value of EventLogEntryType that corresponds the LogType.</returns>
        private static EventLogEntryType GetEventLogEntryType(LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                    return EventLogEntryType.Error;
                case LogType.Warning:
                    return EventLogEntryType.Warning;
                case LogType.Information:
                // Trace and any unknown type share Information, because the event log has no lower
                // level.
                case LogType.Trace:
                default:
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// Checks if the log can be written to console and if it can, writes the log to console.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        private static void WriteToConsole(string logMessage)
        {
            var writeToConsole = _logSinks.HasFlag(LogSinks.Console);

            if (!writeToConsole)
            {
                return;
            }

            Console.WriteLine(logMessage);
        }

        /// <summary>
        /// Checks if the log can be written to event and if it can, writes the log to event log.
        /// </summary>
        /// <param name="logMessage">The log message.</param>
        /// <param name="type">The type.</param>
        /// <param name="eventId">The event identifier.</param>
        private static void WriteToEventLog(
            string logMessage, LogType type, int eventId)
        {
            var writeToEventLog = _logSinks.HasFlag(LogSinks.EventViewer);
            // A null log means event log setup failed or never ran, even if the flag was set.
            if (!writeToEventLog || _log == null)
            {
                return;
            }

            // Make sure the message is no longer than allowed
            if (logMessage.Length > 20000)
            {
                // Longer messages are cut to 19999 characters plus "!" (20000 total), so
                // truncation stays visible.
                logMessage = logMessage.Substring(0, 19999) + "!";
            }

            _log.WriteEntry(logMessage, GetEventLogEntryType(type), eventId);
        }

        /// <summary>
        /// Writes the message to local logFile
        /// </summary>
        /// <param name="message">The data to be written to the log file</param>
        private static void WriteToLogFile(string message)
        {
            var writeToLogFile = _logSinks.HasFlag(LogSinks.File);
            if (!writeToLogFile)
            {
                return;
            }

            // One lock covers the append and the trim so concurrent writers cannot interleave with
            // the rewrite.
            lock (_logFileLock)
            {
                using (var sw = File.AppendText(_logFileName))
                {
                    sw.WriteLine(message);
                }

                // The trim runs after every write, so the file exceeds the cap by at most one
                // message between writes.
                TrimLogFile();
            }
        }

        /// <summary>
        /// Gets the setting is used to retrieve a setting on config file.
        /// </summary>
        /// <typeparam name="T">type of the setting being retrieved.</typeparam>
        /// <param name="settingName">The name of the setting being retrieved.</param>
        /// <param name="defaultValue">The default value to return.</param>
        /// <returns>The value of the setting.</returns>
        private static T GetSetting<T>(string settingName, T defaultValue) => _appSettings.TryGetValue(settingName, defaultValue);

        /// <summary>
        /// Removes the given log destination from the _logSinks field if it exists.
        /// </summary>
        /// <param name="unsink">The log destination to remove.</param>
        private static void DisableLogSink(LogSinks unsink)
        {
            // OR then XOR always clears the bit, even when it was not set. Example: File|Console,
            // remove File, gives Console.
            _logSinks = (_logSinks | unsink) ^ unsink;
        }

        /// <summary>
        /// Trims the log file.
        /// </summary>
        private static void TrimLogFile()
        {
            // Zero or negative max size disables trimming, so the file grows without bound.
            if (!_logSinks.HasFlag(LogSinks.File) || _logFileMaxSize <= 0)
            {
                return;
            }

            // This lock is re-entrant with the one taken in WriteToLogFile on the same thread.
            lock (_logFileLock)
            {
                // check if we need to delete the file
                string contents;
                // The stream is only used to read the current length; it is closed before the read
                // below reopens the file.
                using (var fs = new FileStream(_logFileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    if (fs.Length <= _logFileMaxSize)
                    {
                        return;
                    }
                }

                using (var sr = new StreamReader(_logFileName))
                {
                    // This keeps the last _logFileMaxSize bytes. The cut can land inside a line or
                    // a multi-byte character.
                    sr.BaseStream.Seek(-_logFileMaxSize, SeekOrigin.End);
                    contents = sr.ReadToEnd();
                }

                // false overwrites the file with only the kept tail.
                using (var sw = new StreamWriter(_logFileName, false))
                {
                    sw.AutoFlush = true;
                    sw.Write(contents);
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes the logger.
        /// </summary>
        /// <param name="appSettings">The application settings.</param>
        public static void InitializeLogger(IBaseSettings appSettings)
        {
            _appSettings = appSettings;

            // The flags must be read first, because both initializers check _logSinks.
            InitializeLogFlags();

            InitializeEventLog(out var eventLogError, out _log);

            InitializeLogFile(out var logFileError, out _logFileName);

            // log any issues that occurred while initializing the event log and the log file
            if (eventLogError != null)
            {
                // Setup errors are logged after both sinks are settled, so they reach whatever
                // sinks still work.
                DoLogException(eventLogError, 0, 0, string.Empty);
            }

            if (logFileError != null)
            {
                DoLogException(logFileError, 0, 0, string.Empty);
            }
        }

        /// <summary>
        /// Initializes the log flags.
        /// </summary>
        private static void InitializeLogFlags()
        {
            _loggingLevels = GetSetting("loggingFlags", LoggingLevel.All);

            // None disables every sink, and the header and footer settings are never read.
            if (_loggingLevels == LoggingLevel.None)
            {
                _logSinks = LogSinks.None;
                return;
            }

            _logSinks = GetSetting("logSinks", LogSinks.All);

            // set the message header
            _messageHeader = GetSetting("logMessageHeader", "****************************************") +
                             Environment.NewLine;
            _messageFooter = Environment.NewLine + GetSetting("logMessageFooter", string.Empty);
        }

        /// <summary>
        /// gets the settings from config file and intialize Event viewer log
        /// </summary>
        /// <param name="error">Error is EventViewer log occurs</param>
        /// <param name="log">Data is an instance of eventlog class from system diagnostims</param>
        private static void InitializeEventLog(out Exception error, out EventLog log)
        {
            error = null;
            log = null;
            if (!_logSinks.HasFlag(LogSinks.EventViewer))
            {
                return;
            }

            try
            {
                var logName = GetSetting("logName", "TorbeTix");
                var machineName = GetSetting("logMachine", ".");
                var eventSource = GetSetting("logSource", "TorbeTix Module");

                // Creating an event source usually needs administrator rights; failure lands in
                // the catch blocks and disables this sink.
                if (!EventLog.SourceExists(eventSource))
                {
                    EventLog.CreateEventSource(eventSource, logName);
                }

                log = new EventLog(logName, machineName, eventSource);
            }
            catch (System.Security.SecurityException e)
            {
                error = e;
                DisableLogSink(LogSinks.EventViewer);
            }
            catch (Exception e)
            {
                error = e;
                DisableLogSink(LogSinks.EventViewer);
            }
        }

        /// <summary>
        /// gets the settings from config file and intialize file Log
        /// </summary>
        /// <param name="error">Error is EventViewer log occurs</param>
        /// <param name="logFile">Path of the file to be logged</param>
        private static void InitializeLogFile(out Exception error, out string logFile)
        {
            error = null;
            logFile = string.Empty;
            if (!_logSinks.HasFlag(LogSinks.File))
            {
                return;
            }

            var logName = GetSetting("LogFileName", "WIN-911Log.txt");

            // The size is read as a string; unparsable text gives 0, which disables trimming. The
            // default is about 1 MB.
            if (!int.TryParse(GetSetting("LogFileMaxSize", "1048510"),
                out _logFileMaxSize))
            {
                _logFileMaxSize = 0;
            }

            if (!string.IsNullOrWhiteSpace(logName))
            {
                try
                {
                    var directory = Path.GetDirectoryName(logName);
                    // A bare file name goes in the parent of the assembly's directory, not beside
                    // the assembly.
                    if (string.IsNullOrWhiteSpace(directory))
                    {
                        var currentLocation =
                            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                        var currentDirectory = new Uri(currentLocation).LocalPath;
                        directory = Directory.GetParent(currentDirectory).FullName;
                        logName = Path.Combine(directory, logName);
                    }

                    if (!Path.HasExtension(logName))
                    {
                        // A name without an extension gets ".txt".
                        logName = Path.ChangeExtension(logName, ".txt");
                    }

                    var info = new FileInfo(logName);
                    if (info.Directory?.Exists == false)
                    {
                        // Only when directory is null (a bare root) would this fail; the catch
                        // then disables the file sink.
                        Directory.CreateDirectory(directory);
                    }

                    // This probe creates the file if it is missing and proves read, write and seek
                    // access before the sink is enabled.
                    using (var fs = new FileStream(logName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 0, FileOptions.SequentialScan | FileOptions.RandomAccess))
                    {
                        // we need to be able to do a lot of stuff
                        if (!fs.CanRead)
                        {
                            throw new ArgumentException("The specified log file must be readable.", "logFile");
                        }

                        if (!fs.CanWrite)
                        {
                            throw new ArgumentException("The specified log file must be writable", "logFile");
                        }

                        if (!fs.CanSeek)
                        {
                            throw new ArgumentException("The specified log file must be seekable", "logFile");
                        }
                    }

                    // The path is stored only after every check passes; any failure leaves it
                    // empty with the sink disabled.
                    logFile = logName;
                }
                catch (Exception e)
                {
                    error = e;
                    DisableLogSink(LogSinks.File);
                }
            }
            else
            {
                DisableLogSink(LogSinks.File);
            }
        }

        ///<inheritdoc />
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            try
            {
                // A null formatter falls back to state.ToString, and a null result becomes an
                // empty message.
                var message = (formatter != null ? formatter(state, exception) : state?.ToString()) ?? string.Empty;
                if (exception != null)
                {
                    message += Environment.NewLine;
                    message += exception.ToString();
                }

                // Level 1 skips this adapter frame when resolving the caller.
                DoLog(Convert(logLevel), 1, eventId.Id, message);
            }
            catch(Exception ex)
            {
                // Logging failures here never propagate into Microsoft.Extensions.Logging callers;
                // they go to the console.
                Console.WriteLine(ex);
            }
        }

        ///<inheritdoc />
        public bool IsEnabled(LogLevel logLevel)
        {
            // Level filtering is left to CanLogType, so every level is reported enabled.
            return true;
        }

        ///<inheritdoc />
        public IDisposable BeginScope<TState>(TState state)
        {
            return new DummyDisposable();
        }

        /// <summary>
        /// Extensions disposable class used as Dummy
        /// </summary>
        private class DummyDisposable:IDisposable
        {
            /// <inheritdoc />
            public void Dispose()
            { }
        }

        /// <summary>
        /// Converts Microsoft.Extensions.Logging.LogLevel to TELTATRA.BusinessCore.Enumerations.LogType to use in DoLog
        /// </summary>
        /// <param name="logLevel">The log level to convert.</param>
        /// <returns>The corresponding log type.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown for an unknown log level.</exception>
        private LogType Convert(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return LogType.Trace;
                case LogLevel.Debug:
                    return LogType.Trace;
                case LogLevel.Information:
                    // Information maps to Trace, not Information, so such messages follow the
                    // Trace filter.
                    return LogType.Trace;
                case LogLevel.Warning:
                    return LogType.Warning;
                case LogLevel.Error:
                    return LogType.Error;
                case LogLevel.Critical:
                    return LogType.Error;
                case LogLevel.None:
                    return LogType.None;
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevel), logLevel, null);
            }
        }
    }
}
