namespace TorbeTix.EdgeGateway.Common.Logger
{
    using TELTATRA.BusinessCore.Enumerations;

    public partial class ServiceLogger
    {
        /// <summary>
        /// Instances share the static configuration that <see cref="InitializeLogger"/> sets.
        /// </summary>
        public ServiceLogger()
        {
        }

        /// <summary>
        /// Whether the logging levels read at initialization include this type.
        /// </summary>
        private static bool CanLogType(LogType type)
        {
            var level = type switch
            {
                LogType.Trace => LoggingLevel.Trace,
                LogType.Verbose => LoggingLevel.Verbose,
                LogType.Information => LoggingLevel.Information,
                LogType.Success => LoggingLevel.Success,
                LogType.Warning => LoggingLevel.Warning,
                LogType.Error => LoggingLevel.Error,
                LogType.Exception => LoggingLevel.Exception,
                LogType.FatalError => LoggingLevel.FatalError,
                _ => LoggingLevel.None
            };

            return level != LoggingLevel.None && _loggingLevels.HasFlag(level);
        }
    }
}
