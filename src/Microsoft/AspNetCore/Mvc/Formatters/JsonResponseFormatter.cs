/*
 * Extends the Newtonsoft JSON output formatter so that ordinary action return values are written
 * inside an ApiResult envelope, while IActionResult values are written as they are. WriteAsync
 * picks one of two paths per response, and both store the value being returned in
 * HttpContext.Items under MvcConstant.ResponseResultKey, where other code can read it. For plain
 * objects, CreateApiResult chooses the wrapper. A null value gets an empty or failure result that
 * depends on the declared type, and an empty paged list gets a success with a no-data message. An
 * existing ApiResult passes through, and anything else is converted by ToResult. An unsuccessful
 * wrapper also stores a FailException on the data access context, and each stage reports its
 * duration when it exceeds 10 ms.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using VelraTro.AspNetCore.Mvc;
using VelraTro.DataAccess;
using VelraTro.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Mvc.Formatters
{
    public class JsonResponseFormatter : NewtonsoftJsonOutputFormatter
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Caches, per declared type, whether it can be assigned to IActionResult, so the
        /// reflection check runs once per type; the cache is static and concurrent because every
        /// formatter instance and request shares it.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, bool> _typeCache = new ConcurrentDictionary<Type, bool>();
        /// <summary>
        /// Maps a type to a factory for its default value: a new boxed instance for value types,
        /// null for everything else.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<object>> _defaultValueFactories = new ConcurrentDictionary<Type, Func<object>>();

        public JsonResponseFormatter(Newtonsoft.Json.JsonSerializerSettings serializerSettings, System.Buffers.ArrayPool<char> charPool, MvcOptions mvcOptions, ILoggerFactory loggerFactory)
            : base(serializerSettings, charPool, mvcOptions)
        {
            _logger = loggerFactory.CreateLogger<JsonResponseFormatter>();
        }

        public override Task WriteAsync(OutputFormatterWriteContext context)
        {
            // The runtime object is tested first, and the declared ObjectType is the fallback, so
            // a null value whose declared type implements IActionResult still takes the
            // action-result path.
            if (IsActionResult(context.Object, context.ObjectType))
            {
                return HandleActionResult(context);
            }

            return HandleRegularObject(context);
        }

        private static bool IsActionResult(object obj, Type objectType) =>
            obj is IActionResult || _typeCache.GetOrAdd(objectType, t => typeof(IActionResult).IsAssignableFrom(t));

        private Task HandleActionResult(OutputFormatterWriteContext context)
        {
            // Only ContentResult, ObjectResult and JsonResult expose a value; other results store
            // nothing in Items, and the original object is written either way.
            var actionResultValue = ExtractActionResultValue(context.Object);
            if (actionResultValue != null)
            {
                context.HttpContext.Items[MvcConstant.ResponseResultKey] = actionResultValue;
            }

            return base.WriteAsync(context);
        }

        private static object ExtractActionResultValue(object actionResult)
        {
            // For ContentResult the stored value is the raw content string, not a parsed object.
            return actionResult switch
            {
                ContentResult result => result.Content,
                ObjectResult result => result.Value,
                JsonResult result => result.Value,
                _ => null
            };
        }

        private Task HandleRegularObject(OutputFormatterWriteContext context)
        {
            var stopWatch = Stopwatch.StartNew();
            try
            {
                var httpContext = context.HttpContext;
                var dataAccessContext = httpContext.GetService<IDataAccessContext>();

                var result = CreateApiResult(context, dataAccessContext);

                // When no wrapper was produced, the original object is stored instead, so the key
                // is always set on this path.
                httpContext.Items[MvcConstant.ResponseResultKey] = result ?? context.Object;

                // A failed wrapper marks the data access context as failed even though no
                // exception was thrown.
                if (dataAccessContext is not null && result is not null && !result.IsSuccessful)
                {
                    dataAccessContext.Exception = new FailException("请求失败，请重试");
                }

                // A new write context is needed because its object type must describe the wrapper,
                // for example ApiResult<T> instead of the action's own type; when the action
                // already returned that ApiResult, the original context is reused.
                if (result is not null && !ReferenceEquals(result, context.Object))
                {
                    var newContext = new OutputFormatterWriteContext(
                        httpContext,
                        context.WriterFactory,
                        result.GetType(),
                        result);
                    return base.WriteAsync(newContext);
                }

                return base.WriteAsync(context);
            }
            finally
            {
                // The timer stops when the write task is returned, not when it completes, so
                // asynchronous serialization time is not included.
                stopWatch.Stop();
                if (stopWatch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("JsonResponseFormatter->HandleRegularObject，耗时:{elapsed}毫秒", stopWatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order: null object, empty paged list, existing ApiResult, then
        /// general conversion.
        /// </summary>
        private ApiResult CreateApiResult(OutputFormatterWriteContext context, IDataAccessContext dataAccessContext)
        {
            // 处理无结果 ActionResult
            if (context.Object is null)
            {
                return CreateApiResultForNull(context);
            }

            // 处理分页数据为空的 ActionResult
            if (context.Object is IPagedList pagedList && pagedList.TotalItemCount <= 0)
            {
                // The empty list itself is kept as the data, with a success result and the no-data
                // message.
                return ApiResult.SucceedResult(L.Get("Not_Data_Message", "暂无相关数据"), context.Object);
            }

            // 处理 ApiResult 和数据结果
            if (context.Object is ApiResult apiResult)
            {
                SetCurrentUriIfNeeded(context, apiResult);
                return apiResult;
            }

            // 转换为 ApiResult
            return ConvertToApiResult(context);
        }

        /// <summary>
        /// With no value to inspect, the declared ObjectType alone decides the result: bool gives a
        /// plain failure, Exists gives a failure typed as ValueResponse&lt;bool&gt;,
        /// ValidationProblemDetails gives an invalid result, and other types give a success with
        /// the no-data message.
        /// </summary>
        private ApiResult CreateApiResultForNull(OutputFormatterWriteContext context)
        {
            var stopWatch = Stopwatch.StartNew();
            try
            {
                var objectType = context.ObjectType;

                if (objectType == typeof(bool))
                    return ApiResult.FailureResult();

                if (objectType == typeof(Exists))
                    return ApiResult.FailureResult<ValueResponse<bool>>();

                if (objectType == typeof(ValidationProblemDetails))
                    return ApiResult.InvalidResult(L.Get("Request_Parameter_Failed", "请求参数验证不通过"));

                var notDataMessage = L.Get("Not_Data_Message", "暂无相关数据");

                // Value types and string are wrapped as an object with a value property: a
                // declared int gives { value = 0 }, and a declared string gives { value = null }.
                if (objectType.IsValueType || objectType == typeof(string) ||
                    objectType == typeof(DateTime) || objectType == typeof(DateTimeOffset) || objectType == typeof(TimeSpan))
                {
                    var defaultValue = GetDefaultValue(objectType);
                    return ApiResult.SucceedResult(notDataMessage, new { value = defaultValue });
                }

                // Any type reaching this point is a reference type, so GetDefaultValue yields
                // null, and it is used directly as the data without the value wrapper.
                if (objectType.IsSimpleType())
                {
                    var defaultValue = GetDefaultValue(objectType);
                    return ApiResult.SucceedResult(notDataMessage, defaultValue);
                }

                if (typeof(IEnumerable).IsAssignableFrom(objectType))
                {
                    // Collections are returned with a data property set to null rather than an
                    // empty list.
                    return ApiResult.SucceedResult(notDataMessage, new { data = (IEnumerable)null });
                }

                // Any other declared type gets an empty generic result built by reflection, for
                // example ApiResult<Order> for a declared Order, marked with SucceedCode and the
                // no-data message.
                var instance = (ApiResult)Activator.CreateInstance(typeof(ApiResult<>).MakeGenericType(objectType));
                instance.ErrorCode = ApiResult.SucceedCode;
                instance.Message = notDataMessage;
                return instance;
            }
            finally
            {
                stopWatch.Stop();
                if (stopWatch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("JsonResponseFormatter->CreateApiResultForNull，耗时:{elapsed}毫秒", stopWatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// A value type's factory creates a fresh boxed default on every call, such as 0 for int;
        /// for int? the boxed default is null.
        /// </summary>
        private static object GetDefaultValue(Type type) =>
            _defaultValueFactories.GetOrAdd(type, t => t.IsValueType ? (() => Activator.CreateInstance(t)) : (() => null)).Invoke();

        private ApiResult ConvertToApiResult(OutputFormatterWriteContext context)
        {
            var stopWatch = Stopwatch.StartNew();
            try
            {
                var result = context.Object.ToResult(_logger);
                SetCurrentUriIfNeeded(context, result);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Convert to ApiResult failed");

                // A conversion failure still produces a response, because the exception becomes a
                // failure result instead of escaping the formatter.
                var errorResult = ApiResult.FailureResult(ex);
                if (context.HttpContext.IsProduction())
                {
                    // In Production the error is logged again under a category taken from
                    // GetPrimaryClassType, and the body message is replaced by fixed retry text.
                    var logger = context.HttpContext.GetService<ILoggerFactory>().CreateLogger(ex.GetPrimaryClassType());
                    logger.LogError(ex, ex.Message);
                    errorResult.Message = "请求失败，请重试";
                }

                SetCurrentUriIfNeeded(context, errorResult);
                return errorResult;
            }
            finally
            {
                stopWatch.Stop();
                if (stopWatch.ElapsedMilliseconds > 10)
                {
                    _logger.LogInformation("JsonResponseFormatter->ConvertToApiResult，耗时:{elapsed}毫秒", stopWatch.ElapsedMilliseconds);
                }
            }
        }

        private void SetCurrentUriIfNeeded(OutputFormatterWriteContext context, ApiResult result)
        {
            // The path is filled only outside Production and Preview, and only when CurrentUri is
            // empty, so a value that is already set is kept.
            if (result is not null && !context.HttpContext.IsProduction() && !context.HttpContext.IsEnvironment("Preview") && string.IsNullOrEmpty(result.CurrentUri))
            {
                result.CurrentUri = context.HttpContext.Request.Url().AbsolutePath;
            }
        }
    }
}
