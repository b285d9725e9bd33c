/*
 * Turns any exception that escapes an MVC action into an ObjectExceptionResult response and marks
 * it handled, so the framework does not rethrow it. First it stores the exception on the data
 * access context, if one can be resolved. It then logs the exception with a message that combines
 * the exception text, the HTTP method and full URL, and the request/response text from RequestLog.
 * The handler is timed, and its duration is reported when it exceeds 10 milliseconds.
 */
using System;
using System.Diagnostics;
using System.Text;
using VelraTro.AspNetCore.Mvc;
using VelraTro.DataAccess;
using VelraTro.Model;
using VelraTro.Mvc;
using VelraTro.Mvc.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Mvc.Filters
{
    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            var stopWatch = Stopwatch.StartNew();
            var exception = context.Exception;

            // 获取数据访问上下文
            var dataAccessContext = context.GetService<IDataAccessContext>();
            // Nothing is recorded when no data access context can be resolved from the request.
            if (dataAccessContext != null)
            {
                dataAccessContext.Exception = exception;
            }

            // Once ExceptionHandled is true, MVC writes context.Result instead of letting the
            // exception propagate.
            context.ExceptionHandled = true;

            // When no logger is found the error is not logged, and neither is the slow step further
            // down, which uses the same logger.
            var logger = context.GetLogger();
            if (logger != null)
            {
                var message = GetMessage(context, exception);
                logger.LogError(exception, message);
            }

            if (exception is BusinessException)
            {
                context.Result = new ObjectExceptionResult(context.HttpContext, exception);
            }
            else
            {
                context.Result = new ObjectExceptionResult(context.HttpContext, exception);
            }

            context.ExceptionHandled = true;
            stopWatch.Stop();
            // Only runs longer than 10 ms are reported: 11 ms is logged, 10 ms is not.
            if (stopWatch.ElapsedMilliseconds > 10)
            {
                logger?.LogInformation("ApiExceptionFilterAttribute->OnException，耗时:{elapsed}毫秒", stopWatch.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds multi-line text: the exception message, then the method and absolute URI (for
        /// example GET followed by the full URL), then a heading and the RequestLog text for the
        /// same context.
        /// </summary>
        private string GetMessage(ExceptionContext context, Exception ex)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}：{1}；", "异常消息", ex.Message);
            sb.AppendLine();
            sb.AppendFormat("{0}：{1} {2}；", "请求地址", context.HttpContext.Request.Method, context.HttpContext.Request.Url().AbsoluteUri);
            sb.AppendLine();
            sb.AppendLine("请求/响应信息：");
            var log = new RequestLog(context);
            sb.AppendLine(log.ToString());
            return sb.ToString();
        }
    }
}
