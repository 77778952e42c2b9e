namespace TELTATRA.BusinessCore.Enumerations
{
    /// <summary>
    /// The kind of a log entry; its name is written in each entry's header.
    /// </summary>
    public enum LogType
    {
        None = 0,
        Trace = 1,
        Verbose = 2,
        Information = 3,
        Success = 4,
        Warning = 5,
        Error = 6,
        Exception = 7,
        FatalError = 8,

        // Short names some callers use for the same values.
        INFO = Information,
        WARN = Warning,
        ERROR = Error,
    }
}
