using VelraTro.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace VelraTro.Model
{
    /// <summary>
    /// Texts of the application's resources (SharedResource in the application's assembly), in the request's UI culture.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// The application's text for the name in the current UI culture, else the default value.
        /// </summary>
        public static string Get(string name, string defaultValue)
        {
            var localizer = InternalApp.RootServices?.GetService<IStringLocalizerFactory>()?.Create("SharedResource", InternalApp.WebHostEnvironment?.ApplicationName ?? string.Empty);
            var text = localizer?[name];
            return text is null || text.ResourceNotFound ? defaultValue : text.Value;
        }
    }
}
