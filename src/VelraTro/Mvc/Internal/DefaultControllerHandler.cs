/*
 * Brackets each controller's lifetime with request bookkeeping. Create stamps the request start
 * time into HttpContext.Items, where RequestLog later reads it. For a controller marked with
 * UseDatabaseAttribute, Create also configures the request's data-access context and keeps it in a
 * field. Release then serializes a RequestLog, logs any exception the kept context holds, and adds
 * server identity headers if the response has not begun. Both methods log their errors rather than
 * rethrow them, and report their own duration when it passes 10 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using VelraTro.Common;
using VelraTro.DataAccess;
using VelraTro.Model;
using VelraTro.Mvc.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Logging;

namespace VelraTro.Mvc.Internal
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class DefaultControllerHandler : IControllerHandler
    {
        #region Properties

        private readonly ILogger _logger;
        /// <summary>
        /// Assigned in Create and read in Release; it is null until Create finds
        /// UseDatabaseAttribute and the service.
        /// </summary>
        private IDataAccessContext _dataAccessContext;

        #endregion Properties

        // ReSharper disable once SuggestBaseTypeForParameter
        public DefaultControllerHandler(ILogger<DefaultControllerHandler> logger)
        {
            _logger = logger;
        }

        public void Create(ControllerContext controllerContext)
        {
            var _stopwatch = Stopwatch.StartNew();

            try
            {
                // Items.Add throws on an existing key, so any earlier start time is removed before
                // the current time is stored.
                if (controllerContext.HttpContext.Items.ContainsKey(nameof(RequestLog.BeginTime)))
                {
                    controllerContext.HttpContext.Items.Remove(nameof(RequestLog.BeginTime));
                }
                controllerContext.HttpContext.Items.Add(nameof(RequestLog.BeginTime), DateTime.Now);

                controllerContext?.HttpContext?.SetRequestBatchNo();

                if (controllerContext.GetCustomAttribute<UseDatabaseAttribute>(true) is UseDatabaseAttribute _attr)
                {
                    _dataAccessContext = controllerContext.HttpContext?.GetService<IDataAccessContext>();
                    if (_dataAccessContext is { })
                    {
                        _dataAccessContext.Access = _attr.Access;
                        _dataAccessContext.UseTransaction = _attr.UseTransaction;

                        // 设置默认用户
                        var _identity = controllerContext.HttpContext?.User?.Identity as ClaimsIdentity;
                        // A user id already on the context is kept; only when it is null and an
                        // authenticated claims identity is present is it taken from that identity.
                        if (_dataAccessContext.UserId is null && _identity.HasVal() && _identity.IsAuthenticated)
                        {
                            _dataAccessContext.UserId = _identity.GetUserId();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so controller creation proceeds.
                _logger.LogError(ex, ex.Message);
            }
            finally
            {
                _stopwatch.Stop();
                // Only slow runs, over 10 ms, are reported.
                if (_stopwatch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation($"创建控制器，耗时：{_stopwatch.ElapsedMilliseconds}ms");
                }
            }

        }

        public void Release(ControllerContext context, object controller)
        {
            var _stopwatch = Stopwatch.StartNew();

            try
            {
                // Logging is skipped entirely for actions where IsDefined finds NologAttribute.
                if (!context.IsDefined<NologAttribute>())
                {
                    var _log = new RequestLog(context);

                    var _builder = new StringBuilder();
                    _builder.AppendLine("Api 请求日志：");
                    _builder.Append(_log.ToString());

                    _logger.LogInformation(_builder.ToString());

                    // 记录事务异常
                    if (_dataAccessContext is { } && _dataAccessContext.Exception is { } && !string.Equals(_dataAccessContext.Exception.Message, "请求失败，请重试", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Exceptions whose message equals the fixed retry text, compared
                        // case-insensitively, are not logged here.
                        _logger.LogError(_dataAccessContext.Exception, _dataAccessContext.Exception.Message);
                    }
                }

                // Headers can no longer be changed once the response has started sending, so the
                // server IP and host name are only added before that.
                if (!context.HttpContext.Response.HasStarted)
                {
                    try
                    {
                        var _ip = ClientHelper.GetLocalIP();
                        if (!string.IsNullOrWhiteSpace(_ip))
                        {
                            context.HttpContext.Response.Headers["Server-IP"] = _ip;
                        }

                        var _host = ClientHelper.GetHostName();
                        if (!string.IsNullOrWhiteSpace(_host))
                        {
                            context.HttpContext.Response.Headers["Server-Name"] = _host;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, ex.Message);
                    }
                }
                else
                {
                    _logger.LogWarning("响应已开始，跳过设置服务器信息头");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
            }
            finally
            {
                _stopwatch.Stop();
                if (_stopwatch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("释放控制器，耗时：" + _stopwatch.ElapsedMilliseconds + "毫秒");
                }
            }
        }
    }
}
