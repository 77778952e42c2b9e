using System;

namespace TELTATRA.BusinessCore.Enumerations
{
    /// <summary>
    /// Which kinds of log entries are written: one flag per <see cref="LogType"/>.
    /// </summary>
    [Flags]
    public enum LoggingLevel
    {
        None = 0,
        Trace = 1 << 0,
        Verbose = 1 << 1,
        Information = 1 << 2,
        Success = 1 << 3,
        Warning = 1 << 4,
        Error = 1 << 5,
        Exception = 1 << 6,
        FatalError = 1 << 7,
        All = Trace | Verbose | Information | Success | Warning | Error | Exception | FatalError,
    }
}
