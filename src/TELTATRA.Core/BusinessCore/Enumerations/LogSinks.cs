using System;

namespace TELTATRA.BusinessCore.Enumerations
{
    /// <summary>
    /// Where log entries are written.
    /// </summary>
    [Flags]
    public enum LogSinks
    {
        None = 0,
        Console = 1 << 0,
        EventViewer = 1 << 1,
        File = 1 << 2,
        All = Console | EventViewer | File,
    }
}
