/*
 * Just before a BadRequestObjectResult executes, rewrites it as a JSON body with HTTP 200, so
 * clients read the validation failure from the payload rather than from the status code. Both
 * SerializableError and ValidationProblemDetails values are flattened into ParameterError entries,
 * one per key holding all its messages, and wrapped with ApiResult.InvalidResult. Any other value
 * is logged at debug level and serialized unchanged. Outside Production and the environment named
 * Preview, the request path is attached to the wrapped result. Serialization uses
 * Constant.WebApiSerializerOptions, and the rewrite is timed with a 10 ms reporting threshold. All
 * other results pass through untouched.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using VelraTro.DataAccess;
using VelraTro.Json;
using VelraTro.Model;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Mvc.Filters
{
    public class ApiResultFilterAttribute : IResultFilter
    {
        /// <summary>
        /// Nothing is needed after the result has run; all the work happens in OnResultExecuting.
        /// </summary>
        public void OnResultExecuted(ResultExecutedContext context)
        {
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
            if (context.Result is BadRequestObjectResult requestObjectResult)
            {
                var stopWatch = Stopwatch.StartNew();
                object result = null;

                // 获取宿主环境
                var env = context.HttpContext.GetRequiredService<IWebHostEnvironment>();

                var errorMessage = context.GetErrorMessage();
                // Only an empty or whitespace-only message is replaced, using the
                // Request_Parameter_Failed key with its fallback text.
                if (string.IsNullOrWhiteSpace(errorMessage))
                {
                    errorMessage = L.Get("Request_Parameter_Failed", "请求参数验证不通过");
                }

                ApiResult failureResult = null;
                if (requestObjectResult.Value is SerializableError serializableError)
                {
                    var modelState = new System.Collections.Generic.List<ParameterError>();
                    // SerializableError maps each key to an object, so the value is cast to
                    // string[] before copying; a key holding messages x and y becomes ParamName =
                    // key with ErrorMessages [x, y].
                    modelState.AddRange(serializableError.Select(item =>
                    {
                        var error = new ParameterError() { ParamName = item.Key };
                        var errorArray = item.Value as string[];
                        // Sizing the list to the array length means copying the messages never has
                        // to grow it.
                        error.ErrorMessages = new System.Collections.Generic.List<string>(errorArray.Length);
                        error.ErrorMessages.AddRange(errorArray);
                        return error;
                    }));

                    failureResult = ApiResult.InvalidResult(errorMessage, modelState);
                    // In Development or Staging the absolute path is included, for example
                    // /api/orders; Production and Preview leave CurrentUri unset.
                    if (!env.IsProduction() && !env.IsEnvironment("Preview"))
                    {
                        failureResult.CurrentUri = context.HttpContext.Request.Url().AbsolutePath;
                    }

                    result = failureResult;
                }
                else if (requestObjectResult.Value is ValidationProblemDetails validationDetails)
                {
                    var modelState = new System.Collections.Generic.List<ParameterError>();
                    // Errors in ValidationProblemDetails already holds a string array per key, so
                    // no cast is needed here.
                    modelState.AddRange(validationDetails.Errors.Select(item =>
                    {
                        var error = new ParameterError() { ParamName = item.Key };
                        var errorArray = item.Value;
                        error.ErrorMessages = new System.Collections.Generic.List<string>(errorArray.Length);
                        error.ErrorMessages.AddRange(errorArray);
                        return error;
                    }));

                    failureResult = ApiResult.InvalidResult(errorMessage, modelState);
                    if (!env.IsProduction() && !env.IsEnvironment("Preview"))
                    {
                        failureResult.CurrentUri = context.HttpContext.Request.Url().AbsolutePath;
                    }

                    result = failureResult;
                }
                else
                {
                    // An unrecognised value is written to the debug log as JSON, together with its
                    // runtime type, and is then used as the body unchanged.
                    context.GetLogger().LogDebug($"{nameof(ApiResultFilterAttribute)}->{nameof(OnResultExecuting)}：type:{requestObjectResult.Value.GetType()},value:{requestObjectResult.Value.ToString(SerializerFormat.Json)}");
                    result = requestObjectResult.Value;
                }

                // The status is always 200 even though the original result was a bad request; for
                // the two known error shapes, the failure is carried inside the serialized
                // ApiResult instead.
                context.Result = new ContentResult()
                {
                    Content = JsonSerializer.Serialize(result, Constant.WebApiSerializerOptions),
                    ContentType = "application/json",
                    StatusCode = StatusCodes.Status200OK
                };

                stopWatch.Stop();
                if (stopWatch.ElapsedMilliseconds > 10)
                {
                    context.GetLogger().LogInformation($"{nameof(ApiResultFilterAttribute)}->{nameof(OnResultExecuting)}，耗时：{stopWatch.ElapsedMilliseconds}毫秒");
                }
            }
        }
    }
}
