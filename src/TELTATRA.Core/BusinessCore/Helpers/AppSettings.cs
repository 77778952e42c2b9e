/*
 * Reads a typed setting from an IConfiguration. A missing or blank value gives the caller's
 * default, and text that cannot be converted is logged and also gives the default.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using TELTATRA.BusinessCore.Interfaces;

namespace TELTATRA.BusinessCore.Helpers
{
    /// <summary>
    /// Settings read from a configuration; nested keys use ':' as the configuration does.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        private readonly ILogger _logger;

        public AppSettings(IConfiguration configuration, ILogger logger)
        {
            Configuration = configuration;
            _logger = logger;
        }

        public IConfiguration Configuration { get; }

        public T TryGetValue<T>(string key, T defaultValue)
        {
            var text = Configuration[key];
            if (string.IsNullOrWhiteSpace(text))
                return defaultValue;

            try
            {
                // Nullable types convert through their underlying type, so int? reads "5" as 5.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                // Enum names match ignoring case, so "error" parses as Error.
                if (type.IsEnum)
                    return (T)Enum.Parse(type, text, true);
                // Invariant culture reads "1.5" with '.' as the decimal point on any machine
                // locale.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
            catch (Exception ex)
            {
                _logger?.LogException(ex, 0, $"Setting '{key}' has a value that is not a {typeof(T).Name}: '{text}'");
                return defaultValue;
            }
        }
    }
}
