using System;
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace VelraTro.Common
{
    /// <summary>
    /// The application's configuration and root services, set by StartupBase and UseWebApi.
    /// </summary>
    public static class ConfigHelper
    {
        public static IConfiguration Configuration { get; set; }

        public static IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Reads Configuration[key] as a TimeSpan text ("1.02:00:00") or in the short form of the settings
        /// ("1d", "12h", "30m", "45s"); anything else gives the default.
        /// </summary>
        public static TimeSpan GetConfigTimeSpan(string key, TimeSpan defaultValue) => ToTimeSpan(Configuration?[key], defaultValue);

        internal static TimeSpan ToTimeSpan(string text, TimeSpan defaultValue)
        {
            if (string.IsNullOrWhiteSpace(text))
                return defaultValue;

            text = text.Trim();
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var value))
                return value;

            if (!double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return defaultValue;

            return char.ToLowerInvariant(text[^1]) switch
            {
                'd' => TimeSpan.FromDays(number),
                'h' => TimeSpan.FromHours(number),
                'm' => TimeSpan.FromMinutes(number),
                's' => TimeSpan.FromSeconds(number),
                _ => defaultValue
            };
        }
    }
}
