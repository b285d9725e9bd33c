using Microsoft.AspNetCore.Builder;

namespace VelraTro.Localization
{
    public static class LocalizationExtensions
    {
        /// <summary>
        /// Sets each request's culture by the registered RequestLocalizationOptions.
        /// </summary>
        public static IApplicationBuilder UseAppLocalization(this IApplicationBuilder app) => app.UseRequestLocalization();
    }
}
