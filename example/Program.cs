using Autofac.Extensions.DependencyInjection;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args) => CreateHostBuilder(args).Build().Run();

        /// <summary>
        /// The generic host with Autofac's container, so that the host calls StartupBase.ConfigureContainer.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) => Host.CreateDefaultBuilder(args)
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureWebHostDefaults(web => web.UseStartup<Startup>());
    }
}
