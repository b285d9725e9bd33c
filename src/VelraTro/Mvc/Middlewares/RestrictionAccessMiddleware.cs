/*
 * Blocks requests by client IP and by country before they reach the rest of the pipeline, driven
 * by the RestrictionAccess settings bound from configuration. The path and country lists are split
 * and normalized once in the constructor and reused on every request. InvokeAsync passes a request
 * straight on when the feature is off, the path is not covered, or the client IP is unavailable.
 * Otherwise it runs the IP check, then the country check; a check that returns true has already
 * written a JSON failure through BlockAccessAsync, and the pipeline stops there.
 */
using VelraTro.IpGeoLocation;
using VelraTro.Json;
using VelraTro.Model;
using VelraTro.Mvc.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace VelraTro.Mvc.Middlewares
{
    /// <summary>
    /// RestrictionAccessMiddleware - IP and Country access restriction middleware
    /// </summary>
    public class RestrictionAccessMiddleware
    {
        /// <summary>
        /// ASCII and full-width commas and semicolons all separate entries, so "/api，/admin;/x"
        /// yields three paths.
        /// </summary>
        private static readonly char[] RuleSeparators = new[] { ',', '，', ';', '；' };

        private readonly RequestDelegate _next;
        private readonly ILogger<RestrictionAccessMiddleware> _logger;
        private readonly RestrictionAccessConfiguration _config;
        private readonly IServiceProvider _serviceProvider;

        // Cached parsed values for better performance
        private readonly IReadOnlyList<string> _cachedRestrictedPaths;
        /// <summary>
        /// Both lists are filled once at construction; because _config is also bound only once,
        /// later configuration changes do not reach them.
        /// </summary>
        private readonly IReadOnlyList<string> _cachedRestrictedCountries;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="next">Next middleware delegate</param>
        /// <param name="logger">Logger instance</param>
        /// <param name="configuration">Configuration instance</param>
        /// <param name="serviceProvider">Service provider instance</param>
        public RestrictionAccessMiddleware(
            RequestDelegate next,
            ILogger<RestrictionAccessMiddleware> logger,
            IConfiguration configuration,
            IServiceProvider serviceProvider)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // The root itself is bound, so the RestrictionAccess property maps to a top-level
            // "RestrictionAccess" section.
            _config = (configuration as IConfigurationRoot).Get<RestrictionAccessConfiguration>();
            _serviceProvider = serviceProvider;

            // Pre-parse configuration rules for better performance
            _cachedRestrictedPaths = ParseRestrictedPaths();
            // The parse methods read _config, so they must run after it is assigned.
            _cachedRestrictedCountries = ParseRestrictedCountries();
        }

        /// <summary>
        /// Middleware invocation method
        /// </summary>
        /// <param name="context">HTTP context</param>
        /// <returns>Task</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            // Check if access restriction feature is enabled
            if (_config?.RestrictionAccess == null || !_config.RestrictionAccess.Enabled)
            {
                await _next(context);
                return;
            }

            // Check if current request path requires access restriction
            if (!ShouldCheckPath(context.Request.Path))
            {
                await _next(context);
                return;
            }

            // Get client IP address
            var remoteIpAddress = context.Request.RemoteIpAddress();
            if (remoteIpAddress == null)
            {
                _logger.LogWarning("无法获取客户端IP地址，跳过访问限制检查 - 请求路径：{Path}", context.Request.Path);
                // A request with no resolvable address passes unchecked rather than being blocked.
                await _next(context);
                return;
            }

            // 检查IP白名单/黑名单规则
            if (await CheckIpRestrictionAsync(context, remoteIpAddress))
            {
                // The IP rule is checked first; when it blocks, the response is already written
                // and no geolocation lookup is made.
                return;
            }

            // 检查国家/地区限制规则
            if (await CheckCountryRestrictionAsync(context, remoteIpAddress))
            {
                return;
            }

            // 通过所有检查，继续管道处理
            await _next(context);
        }

        /// <summary>
        /// 检查是否应该对当前路径进行访问限制检查
        /// </summary>
        /// <param name="requestPath">请求路径</param>
        /// <returns>true表示需要检查，false表示跳过</returns>
        private bool ShouldCheckPath(PathString requestPath)
        {
            // This logs at information level for every request while the feature is enabled.
            // Matching below works on whole segments and ignores case: a rule "/api" covers "/api"
            // and "/API/users" but not "/apis".
            _logger.LogInformation($"请求路径：{requestPath}");

            // 如果没有配置路径限制，对所有路径都检查
            if (_cachedRestrictedPaths.Count == 0)
            {
                return true;
            }

            // 如果配置了通配符 "*"，对所有路径都检查
            if (_cachedRestrictedPaths.Contains("*"))
            {
                return true;
            }

            // 检查请求路径是否匹配受保护的路径
            return _cachedRestrictedPaths.Any(restrictedPath =>
                requestPath.StartsWithSegments(restrictedPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 解析限制路径列表
        /// </summary>
        /// <returns>路径列表</returns>
        private IReadOnlyList<string> ParseRestrictedPaths()
        {
            // A missing section or a blank Path gives an empty list, which ShouldCheckPath treats
            // as covering every path.
            if (string.IsNullOrWhiteSpace(_config.RestrictionAccess?.Path))
            {
                return Array.Empty<string>();
            }

            // Entries are trimmed and blank ones are dropped: " /api , ,/admin" splits into " /api
            // ", " " and "/admin" and ends as ["/api", "/admin"].
            return _config.RestrictionAccess.Path
                .Split(RuleSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// 解析受限制国家列表
        /// </summary>
        /// <returns>国家代码列表</returns>
        private IReadOnlyList<string> ParseRestrictedCountries()
        {
            if (string.IsNullOrWhiteSpace(_config.RestrictionAccess?.Countries))
            {
                return Array.Empty<string>();
            }

            // Codes are upper-cased to match the upper-cased lookup result, which makes the
            // comparison case-insensitive: "cn; us" becomes ["CN", "US"].
            return _config.RestrictionAccess.Countries
                .Split(RuleSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim().ToUpperInvariant())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// 检查IP地址限制
        /// </summary>
        /// <param name="context">HTTP上下文</param>
        /// <param name="remoteIpAddress">客户端IP地址</param>
        /// <returns>true表示被阻止访问，false表示允许访问</returns>
        private async Task<bool> CheckIpRestrictionAsync(HttpContext context, IPAddress remoteIpAddress)
        {
            // A blank IpAddress rule turns the IP check off entirely.
            if (string.IsNullOrWhiteSpace(_config.RestrictionAccess.IpAddress))
            {
                return false;
            }

            try
            {
                // IsMatch compares the address with the configured rule string; a true result
                // means this address is blocked.
                if (remoteIpAddress.IsMatch(_config.RestrictionAccess.IpAddress))
                {
                    _logger.LogWarning("IP地址访问被阻止 - IP：{RemoteIpAddress}, 路径：{Path}",
                        remoteIpAddress, context.Request.Path);

                    // Blocked requests also get status 200, with the denial carried in the
                    // ApiResult body.
                    await BlockAccessAsync(context, StatusCodes.Status200OK,
                        $"Access Denied: Your IP address [{remoteIpAddress}] is restricted.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // When BlockOnError is false, an exception raised while matching lets the request
                // through; when it is true, the request is blocked with a generic message.
                _logger.LogError(ex, "检查IP地址限制时发生异常 - IP：{RemoteIpAddress}, 路径：{Path}",
                    remoteIpAddress, context.Request.Path);

                // 发生异常时根据配置决定是否阻止访问
                if (_config.RestrictionAccess.BlockOnError)
                {
                    await BlockAccessAsync(context, StatusCodes.Status200OK,
                        $"IP restriction check failed for [{remoteIpAddress}]");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 检查国家/地区限制
        /// </summary>
        /// <param name="context">HTTP上下文</param>
        /// <param name="remoteIpAddress">客户端IP地址</param>
        /// <returns>true表示被阻止访问，false表示允许访问</returns>
        private async Task<bool> CheckCountryRestrictionAsync(HttpContext context, IPAddress remoteIpAddress)
        {
            // With no countries configured, the check returns before any geolocation service is
            // resolved or called.
            if (_cachedRestrictedCountries.Count == 0)
            {
                return false;
            }

            // 获取IP地理位置服务客户端
            var geoLocationClient = _serviceProvider.GetService<IIpGeoLocationClient>();
            // The client is resolved on each request from the provider passed to the constructor,
            // not from the request scope. If it is not registered, the check is skipped and the
            // request is allowed.
            if (geoLocationClient == null)
            {
                _logger.LogWarning("IIpGeoLocationClient服务未注册，跳过国家/地区检查 - IP：{RemoteIpAddress}", remoteIpAddress);
                return false;
            }

            try
            {
                // 获取客户端IP的国家/地区信息
                var ipAddress = remoteIpAddress.ToString();
                string country = null;

                // "country" is queried first and "country_code" only if that answer is blank. The
                // restricted list must therefore use the form of whichever field answers first.
                var fields = new[] { "country", "country_code" };
                foreach (var field in fields)
                {
                    country = await geoLocationClient.GetAsync(ipAddress, field, context.RequestAborted)
                        .ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(country)) break;
                }

                // 标准化国家代码为大写
                country = string.IsNullOrWhiteSpace(country) ? "UNKNOWN" : country.ToUpperInvariant();

                // A blank result from both fields becomes "UNKNOWN", so listing UNKNOWN in
                // Countries blocks clients whose country cannot be determined.
                if (_cachedRestrictedCountries.Contains(country))
                {
                    _logger.LogWarning("国家/地区访问被阻止 - IP：{RemoteIpAddress}, 国家：{Country}, 路径：{Path}",
                        remoteIpAddress, country, context.Request.Path);

                    await BlockAccessAsync(context, StatusCodes.Status200OK,
                        $"Access Denied: Your IP address [{remoteIpAddress}], country [{country}] is restricted.");
                    return true;
                }
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                // Cancellation caused by the client aborting returns true without writing any
                // response, which ends the pipeline for that request. Cancellations from other
                // sources fall through to the general catch below.
                _logger.LogWarning("国家/地区检查操作被取消 - IP：{RemoteIpAddress}", remoteIpAddress);
                return true;
            }
            catch (Exception ex)
            {
                // As in the IP check, BlockOnError chooses between letting the request through and
                // blocking it when the lookup throws.
                _logger.LogError(ex, "检查国家/地区限制时发生异常 - IP：{RemoteIpAddress}, 路径：{Path}",
                    remoteIpAddress, context.Request.Path);

                // 发生异常时根据配置决定是否阻止访问
                if (_config.RestrictionAccess.BlockOnError)
                {
                    await BlockAccessAsync(context, StatusCodes.Status200OK,
                        $"Country restriction check failed for [{remoteIpAddress}]");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 阻止访问请求
        /// </summary>
        /// <param name="context">HTTP上下文</param>
        /// <param name="statusCode">HTTP状态码</param>
        /// <param name="message">错误消息</param>
        private async Task BlockAccessAsync(HttpContext context, int statusCode, string message)
        {
            // Each block is logged twice: once by the calling check with its details, and once
            // here with the message sent to the client.
            _logger.LogWarning("访问被阻止：{Message}", message);

            // Status and content type must be set before the body is written, because they are
            // sent with the first write.
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";

            var json = JsonConvert.SerializeObject(ApiResult.FailureResult(message), Constant.WebApiSerializerSettings);
            await context.Response.WriteAsync(json);
        }
    }
}
