/*
 * Service-registration helpers. Two AddWebApi overloads reduce configuration to a
 * DataAccessConfiguration: the first reads the configuration root from the service collection, and
 * the second binds it and hands the result to the overload that takes the setting. AddConsoleLogo
 * writes a coloured text banner to the console and returns the collection for chaining. Remove
 * drops every registration whose implementation type matches the given type. A fixed list of HTTP
 * status codes counts as worth retrying.
 */
using VelraTro.Common;
using VelraTro.DataAccess;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Net;
using System.Text;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    public static partial class ServiceCollectionExtensions
    {
        public static IMvcBuilder AddWebApi<TUserId>(this IServiceCollection services, bool isMvc, params Type[] dbHelpTypes)
        {
            // Reads configuration from the collection itself, for callers that have no
            // IConfiguration at hand.
            var configuration = services.GetConfigRoot();
            return AddWebApi<TUserId>(services, configuration, isMvc, dbHelpTypes);
        }

        public static IMvcBuilder AddWebApi<TUserId>(this IServiceCollection services, IConfiguration configuration, bool isMvc, params Type[] dbHelpTypes)
        {
            // Binds the root configuration keys onto DataAccessConfiguration properties by name.
            // With no configuration values, Get returns null, and that null is passed on.
            var setting = configuration.Get<DataAccessConfiguration>();
            return AddWebApi<TUserId>(services, setting, isMvc, dbHelpTypes);
        }

        public static IServiceCollection AddConsoleLogo(this IServiceCollection services)
        {
            // UTF-8 output is needed for the full-width characters of the banner to print. Each
            // colour change applies to the lines that follow it.
            Console.OutputEncoding = Encoding.UTF8;
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("　　　■　　■　　　　　　　　■　　　　　　　　　　");
            Console.WriteLine("　■　■　　■　　　　　　　■　　　　　■■■■■");
            Console.WriteLine("　■　■　　■■■■■■　　■■■■■　■　　　■");
            Console.WriteLine("　■■■■■　■　■　■　■　　■　　　■　　　■");
            Console.WriteLine("■　　■　■　■　■　■　　　　■　　　■　　　■");
            Console.WriteLine("■　　■　　　■　■　■　■■■■■■　■　　　■");
            Console.WriteLine("　　　■■　■　　■　■　　　　■　　　■　　　■");
            Console.WriteLine("　■■■　　■　■　　■　　　　■　　　■　　　■");
            Console.WriteLine("■　　■　■　　■　　■　　　■　■　　■　　　■");
            Console.WriteLine("　　　■　　　■　　　■　　　■　　■　■　　　■");
            Console.WriteLine("　　　■　　　■　　　■　　　■　　■　■　　　■");
            Console.WriteLine("　　　■　　■■　　　■　　■　　　■　■■■■■");
            Console.WriteLine("　　　■　■　　■■■　　■　　　　　　■　　　■");

            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("官方网址： http://www.vendor.example");
            Console.WriteLine("联系电话： 010-00000000");

            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("示例软件 © 版权所有");

            return services;
        }

        /// <summary>
        /// Matches only on ImplementationType, so registrations made with a factory or an instance
        /// (where that property is null) stay in place for a non-null type. ToArray snapshots the
        /// matches first, because removing items while enumerating the same collection would break
        /// the enumerator.
        /// </summary>
        internal static IServiceCollection Remove(this IServiceCollection services, Type type)
        {
            var items = services
                        .Where(it => it.ImplementationType == type)
                        .ToArray();

            if (items != null && items.Any())
            {
                foreach (var item in items)
                {
                    services.Remove(item);
                }
            }

            return services;
        }

        /// <summary>
        /// Treats 404 as retryable alongside request timeouts and the 5xx server and gateway
        /// failures.
        /// </summary>
        private static readonly HttpStatusCode[] httpStatusCodesWorthRetrying = new[]
        {
            HttpStatusCode.NotFound,
            HttpStatusCode.RequestTimeout,              // 408
            HttpStatusCode.InternalServerError,         // 500
            HttpStatusCode.BadGateway,                  // 502
            HttpStatusCode.ServiceUnavailable,          // 503
            HttpStatusCode.GatewayTimeout               // 504
        };
    }
}
