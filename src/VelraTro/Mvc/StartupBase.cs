using Autofac;
using Autofac.Extras.DynamicProxy;
using Castle.DynamicProxy;
using VelraTro.Common;
using VelraTro.DynamicProxy;
using VelraTro.Json;
using VelraTro.Mvc.Middlewares;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VelraTro.Mvc
{
    /// <summary>
    /// StartupBase
    /// </summary>
    /// <typeparam name="TUserId">User Type</typeparam>
    public abstract class StartupBase<TUserId>
    {
        #region Fields

        private readonly Type[] _dbHelpTypes;
        private IServiceCollection _services;
        private readonly bool _isMvc;
        private readonly bool _isEnableCors;
        #endregion

        #region Properties

        /// <summary>
        /// Configuration
        /// </summary>
        protected IConfiguration Configuration { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// StartupBase
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="dbHelpTypes"></param>
        public StartupBase(IConfiguration configuration, params Type[] dbHelpTypes)
            : this(configuration, false, false, dbHelpTypes)
        {
        }

        /// <summary>
        /// StartupBase
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="isMvc"></param>
        /// <param name="isEnableCors"></param>
        /// <param name="dbHelpTypes"></param>
        public StartupBase(IConfiguration configuration, bool isMvc, bool isEnableCors, params Type[] dbHelpTypes)
        {
            // Set the static holders first so anything reading ConfigHelper or InternalApp while
            // services and the container are built already sees the configuration.
            ConfigHelper.Configuration = configuration;
            Configuration = configuration;
            _isMvc = isMvc;
            _isEnableCors = isEnableCors;

            // Registered per request by ConfigureServices, through AddWebApi.
            _dbHelpTypes = dbHelpTypes;

            InternalApp.Configuration = configuration;
        }
        #endregion

        #region Virtual Methods

        /// <summary>
        /// Registers the Web API services; the collection is kept for ConfigureContainer.
        /// </summary>
        /// <param name="services"></param>
        public virtual void ConfigureServices(IServiceCollection services)
        {
            _services = services;

            // The buffered response stream writes through synchronously, which Kestrel refuses by
            // default.
            services.Configure<KestrelServerOptions>(options => options.AllowSynchronousIO = true);

            // UseWebApi requires the "Any" policy when CORS is on.
            if (_isEnableCors)
                services.AddCors(options => options.AddPolicy("Any", policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));

            services.AddWebApi<TUserId>(Configuration, _isMvc, _dbHelpTypes);
        }

        /// <summary>
        /// Configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        /// <param name="loggerFactory"></param>
        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            Configure(app, env, loggerFactory, false);
        }

        /// <summary>
        /// Configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        /// <param name="loggerFactory"></param>
        /// <param name="enableProductionSwagger"></param>
        /// <param name="addMiddleware"></param>
        protected virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, bool enableProductionSwagger, Action<IApplicationBuilder> addMiddleware = null)
        {
            // Root services and environment are published before any middleware is added, so
            // middleware constructors and static helpers can reach them.
            InternalApp.RootServices = app.ApplicationServices;
            InternalApp.WebHostEnvironment = env;

            // Makes non-Unicode code-page encodings available, which .NET Core does not provide by
            // default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Buffering comes first so every later middleware, including the exception handler,
            // can re-read the request body and read back the response.
            app.UseCanReadResponse();
            InternalApp.HostEnvironment = env;

            // Registered before static files, restriction and Web API so exceptions thrown by any
            // of them become JSON replies; the buffering step above is not covered.
            app.UseApiExceptionHandler();
            app.UseDefaultFiles();
            app.UseStaticFiles();
            // Comes after static files, and UseStaticFiles ends the request when a file matches,
            // so static files are served without the IP or country check.
            app.UseRestrictionAccess();
            app.UseWebApi(_isMvc, enableProductionSwagger, addMiddleware, _isEnableCors);
        }

        #endregion

        #region Overrides Methods
        /// <summary>
        /// ConfigureContainer
        /// </summary>
        /// <param name="builder"></param>
        public void ConfigureContainer(ContainerBuilder builder)
        {
            // Picks only registrations whose service type is an interface declaring at least one
            // method marked with InterceptorAttribute.
            Type[] types = _services
                .Where(x => x.ServiceType.IsInterface && x.ServiceType.GetMethods().Any(y => y.IsDefined(typeof(InterceptorAttribute))))
                .Select(x => x.ImplementationType).ToArray();

            // The interceptor must be registered itself so Autofac can resolve it when it builds
            // proxies.
            builder.RegisterType<DefaultInterceptor>();
            // Proxies are interface proxies, so only calls made through the interface are
            // intercepted. Autofac's last registration wins, so these replace the earlier
            // registrations for the same interfaces. One instance per lifetime scope.
            builder.RegisterTypes(types).AsImplementedInterfaces().InstancePerLifetimeScope()
                .EnableInterfaceInterceptors()
                .InterceptedBy(typeof(DefaultInterceptor));
        }
        #endregion
    }
}
