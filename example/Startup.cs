using System.Globalization;
using Example.Services;
using VelraTro.CAP;
using VelraTro.IpGeoLocation;

namespace Example
{
    /// <summary>
    /// The host's part: a Web API app (not MVC views) with CORS on, the two stand-in services registered as an app
    /// registers the real packages, one intercepted service and the request cultures.
    /// </summary>
    public class Startup : VelraTro.Mvc.StartupBase<long>
    {
        public Startup(IConfiguration configuration) : base(configuration, false, true)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            services.AddConsoleLogo();
            services.AddSingleton<IIpGeoLocationClient, ConfigurationIpGeoLocationClient>();
            services.AddSingleton<ICapPublisher, LoggingCapPublisher>();
            services.AddScoped<IGreeter, Greeter>();
            services.Configure<RequestLocalizationOptions>(options =>
            {
                var cultures = new[] { new CultureInfo("zh-CN"), new CultureInfo("en") };
                options.DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture(cultures[0]);
                options.SupportedCultures = cultures;
                options.SupportedUICultures = cultures;
            });
        }
    }
}
