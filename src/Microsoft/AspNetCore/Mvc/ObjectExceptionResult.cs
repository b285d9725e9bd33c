/*
 * Turns an exception into an ApiResult payload sent with HTTP 200, so clients read the failure
 * from the body rather than the status code. The payload is built in a static helper before the
 * base constructor runs.
 */
using VelraTro.Common;
using VelraTro.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;

namespace Microsoft.AspNetCore.Mvc
{
    public class ObjectExceptionResult : ObjectResult
    {
        public Exception Exception { get; private set; }

        public ObjectExceptionResult(HttpContext context, Exception ex) : base(GetObjectValue(context, ex))
        {
            Exception = ex;
            // Every exception kind gets 200 here; unauthorized and failure states travel only
            // inside the ApiResult.
            StatusCode = StatusCodes.Status200OK;
        }

        private static object GetObjectValue(HttpContext context, Exception ex)
        {
            ApiResult value;
            // UnauthorizedException and BusinessException keep their own message. Any other
            // exception in Production is logged under its primary class type, and its message is
            // replaced with a generic retry prompt so internal details do not reach the client.
            switch (ex)
            {
                case UnauthorizedException e:
                    value = ApiResult.UnauthorizedResult(ex.Message);
                    break;
                case BusinessException e:
                    value = ApiResult.FailureResult(ex);
                    break;
                default:
                    value = ApiResult.FailureResult(ex);
                    if (context.IsProduction())
                    {
                        var loggerFactory = context.GetService<ILoggerFactory>();
                        var logger = loggerFactory.CreateLogger(ex.GetPrimaryClassType());
                        logger.LogError(ex, ex.Message);

                        value.Message = "请求失败，请重试";
                    }
                    break;
            }

            // Outside Production and "Preview", the request path (for example "/api/orders/5") is
            // attached, but only when no URI was set already.
            if (!context.IsProduction() && !context.IsEnvironment("Preview") && string.IsNullOrWhiteSpace(value.CurrentUri))
                value.CurrentUri = context.Request.Url().AbsolutePath;

            return value;
        }
    }
}
