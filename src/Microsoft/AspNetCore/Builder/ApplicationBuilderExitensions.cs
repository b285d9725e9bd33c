/*
 * Sets up the request pipeline for a web API or MVC app and offers one-call registration of three
 * custom middlewares. The main UseWebApi first stores the application service provider in a static
 * holder. It then adds localization, routing, optional CORS, authentication, authorization, a
 * caller hook, Swagger UI, optional caller routes and finally endpoints. The shorter overload
 * forwards with no routes. The isMvc flag chooses between conventional controller routes and
 * attribute-routed controllers, and when CORS is on, those endpoints also require the "Any"
 * policy.
 */
using VelraTro.Common;
using VelraTro.DataAccess;
using VelraTro.Localization;
using VelraTro.Model;
using VelraTro.Mvc.Middlewares;
using VelraTro.Swagger;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

// ReSharper disable once CheckNamespace
namespace Microsoft.AspNetCore.Builder
{
    public static class ApplicationBuilderExitensions
    {
        /// <summary>
        /// Pipeline order matters: localization, routing, CORS, authentication, authorization,
        /// custom middleware, Swagger, the caller's routes, endpoints. CORS and authorization need
        /// the endpoint chosen by routing, and custom middleware runs after the user is known.
        /// </summary>
        public static IApplicationBuilder UseWebApi(this IApplicationBuilder app, Action<IRouteBuilder> configureRoutes, bool isMvc, bool enableProductionSwagger = false, Action<IApplicationBuilder> addMiddleware = null, bool enableCors = false)
        {
            // ServiceProvider
            ConfigHelper.ServiceProvider = app.ApplicationServices.GetService<IServiceProvider>();

            // Localization
            app.UseAppLocalization();

            app.UseRouting();   // This must be called, or it not have "HttpContext.GetEndpoint()"

            // CORS middleware is added only when asked for, and the endpoints below are marked
            // with the same policy name only in that case, so both stay in step.
            if (enableCors)
                app.UseCors("Any");     // CORS

            app.UseAuthentication();    // UseAuthentication： 身份认证
            app.UseAuthorization();     // UseAuthorization： 授权认证

            // A null hook is skipped, leaving the pipeline unchanged at this point.
            addMiddleware?.Invoke(app); // 添加自定义中间件

            // Swagger
            app.UseWebApiSwaggerUI(null, enableProductionSwagger);

            // The caller's routes are tried before the endpoints.
            if (configureRoutes != null)
                app.UseRouter(configureRoutes);

            // MapDefaultControllerRoute adds the conventional
            // "{controller=Home}/{action=Index}/{id?}" pattern for MVC views, while MapControllers
            // maps only controllers that carry route attributes.
            return isMvc ?
                app.UseEndpoints(endpoints =>
                {
                    // Controller View路由
                    if (enableCors)
                        endpoints.MapDefaultControllerRoute().RequireCors("Any");
                    else
                        endpoints.MapDefaultControllerRoute();
                })
            :
                app.UseEndpoints(endpoints =>
                {
                    // WebAPI路由
                    if (enableCors)
                        endpoints.MapControllers().RequireCors("Any");
                    else
                        endpoints.MapControllers();
                });
        }

        /// <summary>
        /// Passes null for configureRoutes, so UseRouter is skipped and only endpoint routing
        /// handles requests.
        /// </summary>
        public static IApplicationBuilder UseWebApi(this IApplicationBuilder app, bool isMvc, bool enableProductionSwagger = false, Action<IApplicationBuilder> addMiddleware = null, bool enableCors = false)
        {
            return app.UseWebApi(null, isMvc, enableProductionSwagger, addMiddleware, enableCors);
        }

        public static IApplicationBuilder UseCanReadResponse(this IApplicationBuilder app)
        {
            // Fails straight away with the parameter name, before any middleware is registered.
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            return app.UseMiddleware<CanReadResponseMiddleware>();
        }

        /// <summary>
        /// Only adds ExceptionHandlerMiddleware, so middleware added before this call is outside
        /// its reach.
        /// </summary>
        public static IApplicationBuilder UseApiExceptionHandler(this IApplicationBuilder app)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }

            return app.UseMiddleware<ExceptionHandlerMiddleware>();
        }

        /// <summary>
        /// Same guard as the other helpers, applied to RestrictionAccessMiddleware.
        /// </summary>
        public static IApplicationBuilder UseRestrictionAccess(this IApplicationBuilder builder)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }

            return builder.UseMiddleware<RestrictionAccessMiddleware>();
        }
    }
}
