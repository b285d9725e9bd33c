/*
 * Extends IServiceCollection with the Web API setup in a fixed order. It finds the configuration,
 * registers authentication, and then builds one authorization policy over every registered scheme.
 * After that come the per-request services, controller activation, and MVC with its global filters
 * and JSON settings. The Cookie section decides both whether cookie authentication exists and
 * whether the policy accepts it, so the policy is built only after that branch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelraTro.Common;
using VelraTro.DataAccess;
using VelraTro.IdentityModel.Tokens;
using VelraTro.Json;
using VelraTro.Mvc;
using VelraTro.Mvc.Configuration;
using VelraTro.Mvc.Filters;
using VelraTro.Mvc.Internal;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    public static partial class ServiceCollectionExtensions
    {
        /// <summary>
        /// The bearer token scheme, the default one; HttpServiceContext.GetToken writes its tokens.
        /// </summary>
        private const string BearerScheme = "Bearer";

        /// <summary>
        /// The IConfiguration already registered in the collection, by instance or by the host's factory.
        /// </summary>
        public static IConfiguration GetConfigRoot(this IServiceCollection services)
        {
            // LastOrDefault is used because the container resolves the last registration of a
            // service type; the result is null when there is none or when it was registered by
            // type only.
            var descriptor = services.LastOrDefault(item => item.ServiceType == typeof(IConfiguration));
            return (IConfiguration)(descriptor?.ImplementationInstance ?? descriptor?.ImplementationFactory?.Invoke(null));
        }

        /// <summary>
        /// Registers MVC with the Web API filters, formatter and controller activator, the per-request contexts,
        /// localization, Swagger and authentication (bearer tokens, and cookies when a Cookie section is configured).
        /// </summary>
        public static IMvcBuilder AddWebApi<TUserId>(this IServiceCollection services, DataAccessConfiguration setting, bool isMvc, params Type[] dbHelpTypes)
        {
            var configuration = services.GetConfigRoot();
            // Grows with each scheme added below and becomes the policy's scheme list.
            var schemes = new List<string> { BearerScheme };
            // Makes Bearer the DefaultScheme, used wherever no scheme is named.
            var authentication = services.AddAuthentication(BearerScheme).AddBearerToken(BearerScheme);
            services.AddSingleton<ISecurityTokenGenerate, SecurityTokenGenerate>();

            // Binds the whole configuration to CookieAuthenticationConfiguration; a null
            // configuration or a missing Cookie section skips cookie authentication entirely.
            var cookie = configuration?.Get<CookieAuthenticationConfiguration>()?.Cookie;
            if (cookie != null)
            {
                schemes.Add(CookieAuthenticationDefaults.AuthenticationScheme);
                authentication.AddCookie(options =>
                {
                    options.LoginPath = cookie.LoginPath;
                    options.LogoutPath = cookie.LogoutPath;
                    options.SlidingExpiration = cookie.SlidingExpiration;
                    // ConfigHelper.ToTimeSpan gets one day as its fallback value.
                    options.ExpireTimeSpan = ConfigHelper.ToTimeSpan(cookie.ExpireTimeSpan, TimeSpan.FromDays(1));
                    options.Cookie.Path = cookie.CookiePath;
                });

                // Cookie tickets are protected with data-protection keys; a fixed application name
                // and a persisted key folder let cookies stay readable after a restart or in other
                // apps that share them.
                var dataProtection = services.AddDataProtection();
                if (cookie.ApplicationName.HasVal())
                    dataProtection.SetApplicationName(cookie.ApplicationName);
                if (cookie.PersistKeysFolder.HasVal())
                    dataProtection.PersistKeysToFileSystem(new DirectoryInfo(cookie.PersistKeysFolder));
            }

            // Built from the final list, so cookie callers are accepted only when the Cookie
            // section added that scheme; RequireAuthenticatedUser makes the policy refuse
            // anonymous callers.
            var policy = new AuthorizationPolicyBuilder(schemes.ToArray()).RequireAuthenticatedUser().Build();

            services.AddHttpContextAccessor();
            services.AddScoped<WebCoreContext>();
            services.AddScoped<IDataAccessContext, DataAccessContext>();
            // Each helper type is registered as itself, one instance per request.
            foreach (var dbHelpType in dbHelpTypes)
                services.AddScoped(dbHelpType);
            // Services that ask for ServiceContextBase get the HTTP implementation for the current
            // request.
            services.AddScoped<ServiceContextBase, HttpServiceContext>();

            // The framework keeps the controller activator for the app's whole life, and the activator keeps the rest.
            services.Replace(ServiceDescriptor.Singleton<IControllerActivator, WebApiControllerActivator>());
            services.AddSingleton<IControllerHandler, DefaultControllerHandler>();
            services.AddSingleton<ITypeActivatorCache, TypeActivatorCache>();

            services.AddLocalization();
            // The tests read the generated document at /swagger/v1/swagger.json, named by this
            // "v1".
            services.AddSwaggerGen(options => options.SwaggerDoc("v1", new Microsoft.OpenApi.OpenApiInfo { Title = "Web API", Version = "v1" }));

            // One delegate, so MVC with views and plain controllers get the same global filters.
            void Configure(MvcOptions options)
            {
                // Not attributes: they work as global filters only.
                options.Filters.Add(new ApiResultFilterAttribute());
                options.Filters.Add(new ApiExceptionFilterAttribute());
                options.Filters.Add(new ModelValidFilterAttribute());
                // Carries the policy built above, so the accepted schemes are fixed at this point.
                options.Filters.Add(new ApiAuthorizeAttribute(policy));
            }

            var builder = (isMvc ? services.AddControllersWithViews(Configure) : services.AddControllers(Configure))
                .AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = Constant.WebApiSerializerSettings.ContractResolver);
            // Options setups run in registration order, so this one runs after those from
            // AddControllers and AddNewtonsoftJson; TryAddEnumerable keeps a second AddWebApi call
            // from adding it twice.
            services.TryAddEnumerable(ServiceDescriptor.Transient<IConfigureOptions<MvcOptions>, JsonApiOptionsSetup>());
            return builder;
        }
    }
}
