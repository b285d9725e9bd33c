/*
 * Wraps the rest of the pipeline in a try/catch and turns any exception that escapes it into a
 * JSON ApiResult sent with status 200. A BusinessException keeps the message that FailureResult
 * gives it. Any other exception is first logged through a logger created for
 * ex.GetPrimaryClassType(). In production, its message is then replaced with a fixed generic text,
 * so internal details stay out of the response.
 */
using VelraTro.Common;
using VelraTro.Json;
using VelraTro.Model;
using VelraTro.Mvc.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using System.Threading.Tasks;

namespace VelraTro.Mvc.Middlewares
{
    /// <summary>
    /// ExceptionHandlerMiddleware
    /// </summary>
    public class ExceptionHandlerMiddleware
    {
        #region Fields

        private readonly RequestDelegate next;
        #endregion

        #region Constructors

        /// <summary>
        /// ExceptionHandlerMiddleware
        /// </summary>
        /// <param name="next"></param>
        public ExceptionHandlerMiddleware(RequestDelegate next)
        {
            this.next = next;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Invoke
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Everything registered after this middleware runs inside this call, so its
                // exceptions land in the catch below.
                await next.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(context, ex);
            }
        }

        private async Task HandleExceptionAsync(HttpContext context, Exception ex)
        {
            ApiResult result = ApiResult.FailureResult(ex);

            if (!(ex is BusinessException))
            {
                context.GetService<ILoggerFactory>().CreateLogger(ex.GetPrimaryClassType()).LogError(ex, ex.Message);

                if (context.IsProduction())
                {
                    // Only non-business exceptions in production reach this line; in other
                    // environments the original exception message is returned to the client.
                    result.Message = "请求失败，请重试";
                }
            }

            // Clearing drops any headers and body written before the failure, so the JSON result
            // becomes the whole response.
            context.Response.Clear();
            // Failures still go out as 200, so a client tells success from failure by the
            // ApiResult body, not by the status code.
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "application/json;charset=utf-8";

            await context.Response.WriteAsync(result.ToString(Constant.WebApiSerializerOptions)).ConfigureAwait(false);
        }

        private async Task<string> GetMessageAsync(HttpContext context, Exception ex)
        {
            StringBuilder strMessage = new StringBuilder();

            strMessage.AppendFormat("{0}：{1}；", "异常消息", ex.Message);
            strMessage.AppendLine();
            strMessage.AppendFormat("{0}：{1} {2}；", "请求地址", context.Request.Method, context.Request.Url().AbsoluteUri);
            strMessage.AppendLine();
            strMessage.AppendLine("请求/响应信息：");
            strMessage.AppendLine(await new RequestLog<object, object>(context).ToStringAsync().ConfigureAwait(false));

            return strMessage.ToString();
        }
        #endregion
    }
}
