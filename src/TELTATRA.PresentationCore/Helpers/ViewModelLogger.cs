using System;
using System.Diagnostics;

namespace TELTATRA.PresentationCore.Helpers
{
    /// <summary>
    /// The view models' logger: writes each entry to the trace listeners.
    /// </summary>
    public class ViewModelLogger
    {
        /// <summary>
        /// Logs the exception, with its stack trace, after the text naming where it came from.
        /// </summary>
        public void LogException(Exception ex, string source = null)
        {
            Trace.TraceError($"{source}{ex}");
        }
    }
}
