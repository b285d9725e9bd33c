using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace VelraTro.Common
{
    /// <summary>
    /// The running application's configuration, root services and environments, set by StartupBase.
    /// </summary>
    public static class InternalApp
    {
        public static IConfiguration Configuration { get; set; }

        public static IServiceProvider RootServices { get; set; }

        public static IWebHostEnvironment WebHostEnvironment { get; set; }

        public static IHostEnvironment HostEnvironment { get; set; }
    }
}
