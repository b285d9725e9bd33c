/*
 * Extension methods that let MVC filters and middleware read metadata and data for the current
 * action. Attribute lookups check the action method first and fall back to its controller class.
 * RequestDataAsync reads POST and PUT form fields or the buffered body, rewinding the body stream
 * so later readers can still consume it. For any other verb it builds a JSON object from route
 * values, each converted to the matching action parameter's type. Result reads a value stored in
 * HttpContext.Items, or else the bytes captured by a MemoryWrappedHttpResponseStream, and parses
 * it when it looks like JSON. The attribute and logger lookups return default, null or false
 * instead of throwing when the context is not a controller action.
 */
using VelraTro.Json;
using VelraTro.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.AspNetCore.Mvc
{
    #region 扩展 ActionContext

    /// <summary>
    /// 扩展 ActionContext
    /// </summary>
    public static class ActionContextExtentions
    {
        /// <summary>
        /// 获取 ActionMethod 或 Controller 的特性实例
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <param name="inherit"></param>
        /// <returns></returns>
        public static TAttribute GetCustomAttribute<TAttribute>(this ActionContext context, bool inherit) where TAttribute : Attribute
        {
            // Only a ControllerActionDescriptor carries MethodInfo and ControllerTypeInfo, so a
            // null context or any other kind of descriptor yields null.
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return default; }

            // The method-level attribute wins, and the controller is consulted only when the
            // method has none, so a class-level attribute never overrides one on the action. The
            // inherit flag is passed to both lookups, and reflection throws
            // AmbiguousMatchException if more than one TAttribute is applied at a level.
            var attribute = actionDescriptor.MethodInfo.GetCustomAttribute<TAttribute>(inherit);
            if (attribute is null)
            {
                attribute = actionDescriptor.ControllerTypeInfo.GetCustomAttribute<TAttribute>(inherit);
            }

            return attribute;
        }

        /// <summary>
        /// 获取 ActionMethod 或 Controller 的特性实例
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static TAttribute GetCustomAttribute<TAttribute>(this ActionContext context) where TAttribute : Attribute
        {
            // This is the same two-step lookup as the overload above, but it uses the reflection
            // default for inherit, which is true for
            // CustomAttributeExtensions.GetCustomAttribute<T>(MemberInfo).
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return default; }

            var attribute = actionDescriptor.MethodInfo.GetCustomAttribute<TAttribute>();
            if (attribute is null)
            {
                attribute = actionDescriptor.ControllerTypeInfo.GetCustomAttribute<TAttribute>();
            }

            return attribute;
        }

        /// <summary>
        /// 获取 ActionMethod 或 Controller 的特性实例
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <param name="inherit"></param>
        /// <returns></returns>
        public static IEnumerable<TAttribute> GetCustomAttributes<TAttribute>(this ActionContext context, bool inherit) where TAttribute : Attribute
        {
            // Returns null, not an empty sequence, when there is no controller action, so callers
            // must null-check before enumerating.
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return null; }

            var attributes = actionDescriptor.MethodInfo.GetCustomAttributes<TAttribute>(inherit);
            // Method and controller attributes are never merged. The controller's set replaces the
            // method's only when IsEmpty reports the method's set as empty.
            if (attributes.IsEmpty())
            {
                attributes = actionDescriptor.ControllerTypeInfo.GetCustomAttributes<TAttribute>(inherit);
            }

            return attributes;
        }

        /// <summary>
        /// 获取 ActionMethod 或 Controller 的特性实例
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IEnumerable<TAttribute> GetCustomAttributes<TAttribute>(this ActionContext context) where TAttribute : Attribute
        {
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return null; }

            var attributes = actionDescriptor.MethodInfo.GetCustomAttributes<TAttribute>();
            if (attributes.IsEmpty())
            {
                attributes = actionDescriptor.ControllerTypeInfo.GetCustomAttributes<TAttribute>();
            }

            return attributes;
        }

        /// <summary>
        /// 检查 ActionMethod 或 Controller 上是否定义了指定的特性
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <param name="inherit"></param>
        /// <returns></returns>
        public static bool IsDefined<TAttribute>(this ActionContext context, bool inherit) where TAttribute : Attribute
        {
            // Unlike the Get methods, this checks both levels with ||, so it is true when either
            // the action method or its controller declares TAttribute.
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return false; }
            return actionDescriptor.MethodInfo.IsDefined(typeof(TAttribute), inherit) || actionDescriptor.ControllerTypeInfo.IsDefined(typeof(TAttribute), inherit);
        }

        /// <summary>
        /// 检查 ActionMethod 或 Controller 上是否定义了指定的特性
        /// </summary>
        /// <typeparam name="TAttribute"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsDefined<TAttribute>(this ActionContext context) where TAttribute : Attribute
        {
            // Same as above with reflection's default inherit, which is true for the one-argument
            // CustomAttributeExtensions.IsDefined.
            if (context?.ActionDescriptor is not ControllerActionDescriptor actionDescriptor) { return false; }
            return actionDescriptor.MethodInfo.IsDefined(typeof(TAttribute)) || actionDescriptor.ControllerTypeInfo.IsDefined(typeof(TAttribute));
        }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public static ILogger GetLogger(this ActionContext context)
        {
            ILogger logger = null;
            // The logger is created for the controller type, so its category is the controller.
            // Without a controller action there is no type, and null is returned.
            var type = (context?.ActionDescriptor as ControllerActionDescriptor)?.ControllerTypeInfo?.AsType();
            if (type != null)
            {
                logger = context?.HttpContext?.GetLogger(type);
            }

            return logger;
        }

        /// <summary>
        /// 获取 Controller 全局错误提示信息
        /// </summary>
        /// <param name="actionContext"></param>
        /// <returns></returns>
        public static string GetErrorMessage(this ActionContext actionContext)
        {
            var errorMessage = string.Empty;
            var actionDescriptor = actionContext.ActionDescriptor as ControllerActionDescriptor;
            // The first ValidErrorMessageAttribute on the action method with a non-blank Message
            // is used, trimmed. For example, [ValidErrorMessage(" ")] on the method and
            // [ValidErrorMessage("Bad input")] on the class give "Bad input", because the
            // constructor trims the method's message to "", which counts as blank.
            var attributes = actionDescriptor.MethodInfo.GetCustomAttributes<ValidErrorMessageAttribute>(); // Action
            if (attributes is not null && attributes.Count() > 0)
            {
                foreach (var item in attributes)
                {
                    if (item is not null && !string.IsNullOrWhiteSpace(item.Message))
                    {
                        errorMessage = item.Message.Trim();
                        break;
                    }
                }
            }

            // The controller's attributes are read only when the method supplied nothing usable.
            // If neither level has one, string.Empty is returned rather than null.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                attributes = actionDescriptor.ControllerTypeInfo.GetCustomAttributes<ValidErrorMessageAttribute>(); // Class
                if (attributes is not null && attributes.Count() > 0)
                {
                    foreach (var item in attributes)
                    {
                        if (item is not null && !string.IsNullOrWhiteSpace(item.Message))
                        {
                            errorMessage = item.Message.Trim();
                            break;
                        }
                    }
                }
            }

            return errorMessage;
        }

        /// <summary>
        /// 获取Request参数
        /// </summary>
        /// <typeparam name="T">Model类型</typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task<object> RequestDataAsync<T>(this HttpContext context)
        {
            string json = string.Empty;
            // The logger is categorised by T. The type stays null unless the body branch sets it,
            // and the JSON step below then falls back to T.
            var logger = context.GetLogger<T>();
            Type type = null;
            try
            {
                // A missing method is treated as GET. Only POST and PUT read the form or the body;
                // every other verb, including PATCH and DELETE, takes the route-value branch.
                var httpMethod = new HttpMethod((context?.Request?.Method ?? "GET").ToUpper());
                if (httpMethod == HttpMethod.Post || httpMethod == HttpMethod.Put)
                {
                    if (context.Request.HasFormContentType)
                    {
                        // Form fields become a string dictionary serialized through
                        // ToString(SerializerFormat.Json). StringValues.ToString joins a
                        // multi-valued field with commas, so a repeated key arrives as one
                        // comma-joined string.
                        json = context.Request.Form.ToDictionary(item => item.Key, item => item.Value.ToString()).ToString(SerializerFormat.Json);
                    }
                    else
                    {
                        // 获取Action Method参数类型
                        var parameterType = context.GetService<WebCoreContext>()
                            .ActionContext?.ActionDescriptor?.Parameters?.FirstOrDefault()?.ParameterType;

                        // The first declared parameter of the action, taken from the
                        // WebCoreContext service's ActionContext, decides the target type. An
                        // action with no parameters falls back to T.
                        type = parameterType is null ? typeof(T) : parameterType;

                        // EnableBuffering makes the body seekable. Without it, setting Position on
                        // the raw request stream throws NotSupportedException, which the outer
                        // catch would only log.
                        context.Request.EnableBuffering();
                        // Model binding may have read the body already, so reading starts at 0.
                        context.Request.Body.Position = 0;
                        // leaveOpen is true so that disposing the reader does not close the
                        // request body. Byte-order-mark detection is off and the buffer is 1024
                        // characters.
                        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8, false, 1024, true);
                        json = (await reader.ReadToEndAsync().ConfigureAwait(false)).Trim();
                        // Rewinding after the read leaves the body at the start for any later
                        // reader.
                        if (context.Request.Body.CanSeek)
                        {
                            context.Request.Body.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
                else
                {
                    // Route
                    IDictionary<string, string> data = context.GetRouteData()?.Values?.Where(
                        item => !item.Key.Equals("action", StringComparison.OrdinalIgnoreCase)
                                    && !item.Key.Equals("controller", StringComparison.OrdinalIgnoreCase))
                                .ToDictionary(item => item.Key, item => item.Value.ToString());

#pragma warning disable IDE0018 // 内联变量声明
                    ParameterDescriptor parameter = null;
#pragma warning restore IDE0018 // 内联变量声明
                    // Route values other than action and controller are gathered above. With none
                    // left, json stays empty and the method returns null.
                    if (data is not null && data.Count() > 0)
                    {
                        var actionDescriptor = context.GetService<WebCoreContext>()
                            .ActionContext.ActionDescriptor as ControllerActionDescriptor;

                        var paramters = actionDescriptor.Parameters;

                        // The keys are sorted ignoring case, so the built JSON object lists its
                        // fields in alphabetical order whatever the route order was.
                        var obj = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        object tmp = null;
                        var t = typeof(string);
                        foreach (var item in data)
                        {
                            // Entries with a blank key or blank value are left out of the object
                            // entirely.
                            if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                            {
                                // A route value whose name matches an action parameter, ignoring
                                // case, is passed to ChangeType with that parameter's type;
                                // unmatched values are requested as string. For route id "42" and
                                // a parameter int id, ChangeType is asked for an int.
                                parameter = paramters.FirstOrDefault(m => m is not null && m.Name.Equals(item.Key, StringComparison.OrdinalIgnoreCase));

                                try
                                {
                                    t = parameter is not null ? parameter.ParameterType : typeof(string);
                                    tmp = item.Value.Trim().ChangeType(t);
                                }
                                catch (Exception ex)
                                {
                                    // If conversion throws, the trimmed string is kept and the
                                    // error logged, so one bad value does not drop the others.
                                    tmp = item.Value.Trim();
                                    logger?.LogError(ex, ex.Message);
                                }

                                obj.Add(item.Key, tmp);
                            }
                        }
                        if (obj is not null && obj.Count > 0)
                        {
                            var ps = new List<string>();
                            // Each entry becomes "key":value, with the value rendered by
                            // ToString(SerializerFormat.Json).
                            var fmt = $"\"{{0}}\":{{1}}";
                            foreach (var item in obj)
                            {
                                ps.Add(string.Format(fmt, item.Key, item.Value.ToString(SerializerFormat.Json)));
                            }

                            // The pairs are joined with commas inside one pair of braces, forming
                            // a single JSON object in sorted key order.
                            json = $"{{{string.Join(",", ps)}}}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading is logged and swallowed. Whatever json held at that
                // point still goes through the steps below.
                logger?.LogError(ex, ex.Message);
            }

            // A blank payload yields null rather than an empty object.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Only text that starts and ends with matching braces or brackets is deserialized.
            // Anything else, such as a plain-text body, is returned as the raw trimmed string.
            json = json.Trim();
            // convert json to expected type
            if ((json.StartsWith("{") && json.EndsWith("}")) || (json.StartsWith("[") && json.EndsWith("]")))
            {
                if (type is null)
                {
                    // Route data never sets the type, so it is read as T, as a body without an
                    // action parameter is.
                    type = typeof(T);
                }

                // This call sits outside the try block, so malformed JSON raises to the caller
                // instead of being logged.
                return JsonSerializer.Deserialize(json, type, Constant.WebApiSerializerOptions);
            }

            return json;
        }

        /// <summary>
        /// 获取Request参数
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static async Task<object> RequestDataAsync(this ActionContext context)
        {
            // Follows the same flow as the HttpContext overload, but uses the ActionContext's own
            // descriptor, route data and controller logger instead of the WebCoreContext service.
            string json = string.Empty;
            var logger = context.GetLogger();
            Type type = null;
            try
            {
                var actionDescriptor = context?.ActionDescriptor;
                var httpMethod = new HttpMethod((context?.HttpContext?.Request?.Method ?? "GET").ToUpper());
                if (httpMethod == HttpMethod.Post || httpMethod == HttpMethod.Put)
                {
                    if (context.HttpContext.Request.HasFormContentType)
                    {
                        json = context.HttpContext.Request.Form.ToDictionary(item => item.Key, item => item.Value.ToString()).ToString(SerializerFormat.Json);
                    }
                    else
                    {
                        // 获取Action Method参数类型
                        type = actionDescriptor?.Parameters?.FirstOrDefault()?.ParameterType;


                        // The body is read only when context, HttpContext, Request and Body all
                        // exist; otherwise json stays empty and null is returned.
                        if (!(context is null || context.HttpContext is null || context.HttpContext.Request is null || context.HttpContext.Request.Body is null))
                        {
                            context.HttpContext.Request.EnableBuffering();
                            context.HttpContext.Request.Body.Position = 0;
                            using var reader = new StreamReader(context.HttpContext.Request.Body, Encoding.UTF8, false, 1024, true);
                            json = (await reader.ReadToEndAsync().ConfigureAwait(false)).Trim();
                            if (context.HttpContext.Request.Body.CanSeek)
                            {
                                context.HttpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                            }
                        }
                    }
                }
                else
                {
                    // Route
                    IDictionary<string, string> data = context.RouteData.Values.Where(
                        item => !item.Key.Equals("action", StringComparison.OrdinalIgnoreCase)
                                    && !item.Key.Equals("controller", StringComparison.OrdinalIgnoreCase))
                                .ToDictionary(item => item.Key, item => item.Value?.ToString());

#pragma warning disable IDE0018 // 内联变量声明
                    ParameterDescriptor parameter = null;
#pragma warning restore IDE0018 // 内联变量声明
                    // The conversion loop matches the HttpContext overload. Here, null route
                    // values become null strings through Value?.ToString(), and the blank check
                    // then skips them.
                    if (data is not null && data.Count() > 0)
                    {
                        var paramters = actionDescriptor.Parameters;

                        var obj = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        object tmp = null;
                        var t = typeof(string);
                        foreach (var item in data)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                            {
                                parameter = paramters.FirstOrDefault(m => m is not null && m.Name.Equals(item.Key, StringComparison.OrdinalIgnoreCase));

                                try
                                {
                                    t = parameter is not null ? parameter.ParameterType : typeof(string);
                                    tmp = item.Value.Trim().ChangeType(t);
                                }
                                catch (Exception ex)
                                {
                                    tmp = item.Value.Trim();
                                    logger?.LogError(ex, ex.Message);
                                }

                                obj.Add(item.Key, tmp);
                            }
                        }
                        if (obj is not null && obj.Count > 0)
                        {
                            var ps = new List<string>();
                            var fmt = $"\"{{0}}\":{{1}}";
                            foreach (var item in obj)
                            {
                                ps.Add(string.Format(fmt, item.Key, item.Value.ToString(SerializerFormat.Json)));
                            }

                            json = $"{{{string.Join(",", ps)}}}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ex.Message);
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            json = json.Trim();
            // convert json to expected type
            if ((json.StartsWith("{") && json.EndsWith("}")) || (json.StartsWith("[") && json.EndsWith("]")))
            {
                if (type is null)
                {
                    // Route data, or a body with no action parameter to bind, has no declared type:
                    // it is read as plain JSON, never as the action's return type.
                    type = typeof(object);
                }

                // As above, deserialization errors here are not caught and reach the caller.
                return JsonSerializer.Deserialize(json, type, Constant.WebApiSerializerOptions);
            }

            return json;
        }

        /// <summary>
        /// 获取Response参数
        /// </summary>
        /// <param name="context"></param>
        public static Task<object> ResponseDataAsync(this ActionContext context)
        {
            // Wraps the synchronous Result lookup in an already completed task, and a null context
            // gives a null result.
            return Task.FromResult(context is null ? null : context.Result());
        }

        /// <summary>
        /// 获取Response参数
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static object Result(this ActionContext context)
        {
            var logger = context.GetLogger();
            object json = null;
            try
            {
                // A value stored in Items under MvcConstant.ResponseResultKey takes precedence.
                // The response stream is read only when that item is missing or null.
                context?.HttpContext?.Items.TryGetValue(MvcConstant.ResponseResultKey, out json);
                if (json is null)
                {
                    if ((context?.HttpContext?.Response?.Body) is not null)
                    {
                        var response = context.HttpContext.Response;
                        // Only a MemoryWrappedHttpResponseStream is read back. With any other
                        // response body, json stays null.
                        if (response.Body is MemoryWrappedHttpResponseStream stream)
                        {
                            // The stream is rewound before and after its bytes are decoded as
                            // UTF-8, which leaves it at position 0 for whatever later copies it
                            // out.
                            stream.Seek(0, SeekOrigin.Begin);
                            json = Encoding.UTF8.GetString(stream.ToArray());
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ex.Message);
            }

            // convert json to expected type
            if (json is not null && json is string)
            {
                // Only string results are parsed. An object stored in Items is returned unchanged,
                // and text that is not braced or bracketed is returned as the raw string.
                var str = json.ToString();
                if ((str.StartsWith("{") && str.EndsWith("}")) || (str.StartsWith("[") && str.EndsWith("]")))
                {
                    // A captured JSON string is the written reply (an envelope, or an action
                    // result's content), not the action's declared return type, so it is read as
                    // plain JSON.
                    json = JsonSerializer.Deserialize<object>(str, Constant.WebApiSerializerOptions);
                }
            }

            return json;
        }

        /// <summary>
        /// 获取Response参数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static object Result<T>(this HttpContext context)
        {
            // Works like Result, but reads from HttpContext directly, logs under T's category and
            // deserializes captured JSON into T instead of object.
            var logger = context.GetLogger<T>();
            object json = null;
            try
            {
                context?.Items.TryGetValue(MvcConstant.ResponseResultKey, out json);
                if (json is null)
                {
                    if ((context.Response?.Body) is not null)
                    {
                        var response = context.Response;
                        if (response.Body is MemoryWrappedHttpResponseStream stream)
                        {
                            stream.Seek(0, SeekOrigin.Begin);
                            json = Encoding.UTF8.GetString(stream.ToArray());
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ex.Message);
            }

            // convert json to expected type
            if (json is not null && json is string)
            {
                var str = json.ToString();
                if ((str.StartsWith("{") && str.EndsWith("}")) || (str.StartsWith("[") && str.EndsWith("]")))
                {
                    // Unlike the read above, a deserialization error here is not caught and
                    // reaches the caller.
                    json = JsonSerializer.Deserialize<T>(str, Constant.WebApiSerializerOptions);
                }
            }

            return json;
        }

        /// <summary>
        /// Gets the service.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static T GetService<T>(this ActionContext context)
        {
            // Resolves the service through the HttpContext extension of the same name, and a null
            // context or HttpContext gives default(T).
            var httpContext = context?.HttpContext;
            if (httpContext is not null)
            {
                return httpContext.GetService<T>();
            }

            return default;
        }

        /// <summary>
        /// Gets the required service.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context"></param>
        /// <returns></returns>
        public static T GetRequiredService<T>(this ActionContext context)
        {
            // Even this required variant returns default(T), not an exception, when context or
            // HttpContext is null.
            var httpContext = context?.HttpContext;
            if (httpContext is not null)
            {
                return httpContext.GetRequiredService<T>();
            }

            return default;
        }
    }

    #endregion 扩展 ActionContext
}
