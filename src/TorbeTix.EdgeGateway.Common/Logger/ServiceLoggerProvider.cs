using System;
using Microsoft.Extensions.Logging;

namespace TorbeTix.EdgeGateway.Common.Logger
{
    /// <summary>
    /// Implements Extensions ILoggerProvider
    /// </summary>
    public class ServiceLoggerProvider:ILoggerProvider
    {
        private readonly IServiceLogger _logger;
        /// <summary>
        /// Initializes a new <see cref="ServiceLoggerProvider"/> instance.
        /// </summary>
        public ServiceLoggerProvider(IServiceLogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public ILogger CreateLogger(string categoryName)
        {
            // Every category shares one logger instance, so category names are not recorded.
            return _logger;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose away whatever needs to be disposed
        /// </summary>
        /// <param name="isDisposing">Whether the call comes from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool isDisposing)
        {
        }
    }
}
