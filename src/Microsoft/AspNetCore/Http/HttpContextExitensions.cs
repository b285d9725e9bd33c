using System;
using System.Net;
using System.Net.Http.Headers;
using VelraTro.Model;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// ReSharper disable once CheckNamespace
namespace Microsoft.AspNetCore.Http
{
    public static class HttpContextExitensions
    {
        private const string RequestBatchNoKey = "VelraTro.WebApi.RequestBatchNo";

        public static T GetService<T>(this HttpContext context) => context.RequestServices.GetService<T>();

        public static T GetRequiredService<T>(this HttpContext context) => context.RequestServices.GetRequiredService<T>();

        public static ILogger GetLogger(this HttpContext context, Type type) => context.GetRequiredService<ILoggerFactory>().CreateLogger(type);

        public static ILogger GetLogger<T>(this HttpContext context) => context.GetLogger(typeof(T));

        /// <summary>
        /// Gives the request its batch number once; later calls keep the first number.
        /// </summary>
        public static void SetRequestBatchNo(this HttpContext context) => context.Items.TryAdd(RequestBatchNoKey, Guid.NewGuid());

        /// <summary>
        /// The number SetRequestBatchNo gave the request, Guid.Empty when none.
        /// </summary>
        public static Guid RequestBatchNo(this HttpRequest request) => request.HttpContext.Items.TryGetValue(RequestBatchNoKey, out var value) && value is Guid batchNo ? batchNo : Guid.Empty;

        public static AuthenticationHeaderValue GetAuthentication(this HttpContext context) => context.Request.GetAuthentication();

        /// <summary>
        /// The Authorization header, null when absent.
        /// </summary>
        public static AuthenticationHeaderValue GetAuthentication(this HttpRequest request) => AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var value) ? value : null;

        /// <summary>
        /// The value of the key from the first of the named sources that holds it (query, form, route, header,
        /// cookie), converted to T; default(T) when absent.
        /// </summary>
        public static T GetParameterValue<T>(this HttpContext context, string key, ParameterType type = ParameterType.All)
        {
            var request = context.Request;
            string value = null;
            if (type.HasFlag(ParameterType.Query) && request.Query.TryGetValue(key, out var query))
                value = query;
            else if (type.HasFlag(ParameterType.Form) && request.HasFormContentType && request.Form.TryGetValue(key, out var form))
                value = form;
            else if (type.HasFlag(ParameterType.Route) && context.GetRouteValue(key) is { } route)
                value = route.ToString();
            else if (type.HasFlag(ParameterType.Header) && request.Headers.TryGetValue(key, out var header))
                value = header;
            else if (type.HasFlag(ParameterType.Cookie))
                value = request.Cookies[key];

            return value is null ? default : (T)value.ChangeType(typeof(T));
        }

        /// <summary>
        /// The application's configuration bound to T.
        /// </summary>
        public static T GetConfigObject<T>(this HttpContext context) => context.GetRequiredService<IConfiguration>().Get<T>();

        /// <summary>
        /// The absolute request URL: scheme, host, path base, path and query.
        /// </summary>
        public static Uri Url(this HttpRequest request) => new Uri(request.GetDisplayUrl());

        public static IPAddress RemoteIpAddress(this HttpRequest request) => request.HttpContext.Connection.RemoteIpAddress;

        public static string UserAgent(this HttpRequest request) => request.Headers.UserAgent;

        /// <summary>
        /// The Referer header as an absolute URI, or null.
        /// </summary>
        public static Uri Referer(this HttpRequest request) => Uri.TryCreate(request.Headers.Referer, UriKind.Absolute, out var referer) ? referer : null;

        public static bool IsAjaxRequest(this HttpRequest request) => string.Equals(request.Headers.XRequestedWith, "XMLHttpRequest", StringComparison.OrdinalIgnoreCase);
    }
}
