/*
 * Turns any value returned by an action into an ApiResult. ToResult first looks up the value's
 * exact runtime type in the _converters table kept in the other part of this class. If no
 * converter matches, it falls back to ConvertGenericObject, which decides whether the value counts
 * as empty, wraps it by shape and picks the matching success message. Null never reaches the
 * converters; it yields a success result with the Not_Data_Message text and no payload. Each
 * helper times itself and writes an information log only when it took more than 10 milliseconds
 * and a logger was given.
 */
namespace VelraTro.AspNetCore.Mvc
{
    using VelraTro.Model;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    internal static partial class MvcConstant
    {
        /// <summary>
        /// The lookup matches the exact runtime type only, so an instance of a subclass of a
        /// registered type goes down the generic path instead of using its converter.
        /// </summary>
        internal static ApiResult ToResult(this object value, Microsoft.Extensions.Logging.ILogger logger = default)
        {
            if (value is null)
            {
                return ApiResult.SucceedResult(L.Get("Not_Data_Message", "暂无相关数据"));
            }

            var type = value.GetType();
            var result = _converters.TryGetValue(type, out var handler);
            return result ? handler(value) : ConvertGenericObject(value, type, logger);
        }

        #region Private Methods

        /// <summary>
        /// Simple values become { Value }, sequences become { Values }, and any other object is
        /// passed through unchanged. Examples: "" gives { Value = "" } with the no-data message, an
        /// empty List&lt;int&gt; gives { Values = [] } with the no-data message, and an instance of
        /// a plain class is returned as is with the Request_Successful message.
        /// </summary>
        private static ApiResult ConvertGenericObject(object value, Type type, Microsoft.Extensions.Logging.ILogger logger = default)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Emptiness is judged on the original value before it is wrapped, so the message
                // reflects the data and not the wrapper object.
                var isEmpty = IsEmptyFast(value, logger);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                object rValue;
                // The simple-type check comes before the IEnumerable check so that a string, which
                // is also IEnumerable, is wrapped as Value rather than Values. No logger is passed
                // here, so this call's own timing is never logged.
                if (IsSimpleTypeFast(type, default))
                {
                    rValue = new
                    {
                        Value = value
                    };
                }
                else if (value is IEnumerable)
                {
                    rValue = new
                    {
                        Values = value
                    };
                    sw.Stop();
                    logger?.LogInformation("MvcConstant->ConvertGenericObject->IEnumerable，耗时:{elapsed}毫秒", sw.Elapsed.TotalMilliseconds);
                }
                else
                {
                    rValue = value;
                    sw.Stop();
                    logger?.LogInformation("MvcConstant->ConvertGenericObject->ComplexObject，耗时:{elapsed}毫秒", sw.Elapsed.TotalMilliseconds);
                }

                sw = System.Diagnostics.Stopwatch.StartNew();
                // An empty value still produces a success result; only the message differs.
                string message = isEmpty ? L.Get("Not_Data_Message", "暂无相关数据") : L.Get("Request_Successful", "请求成功！");
                sw.Stop();
                logger?.LogInformation("MvcConstant->ConvertGenericObject->Language->{message}，耗时:{elapsed}毫秒", message, sw.Elapsed.TotalMilliseconds);

                return ApiResult.SucceedResult(message, rValue);
            }
            finally
            {
                stopwatch.Stop();
                if (stopwatch.ElapsedMilliseconds > 10L)
                {
                    logger?.LogInformation("MvcConstant->ConvertGenericObject，耗时:{elapsed}毫秒", stopwatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// IsPrimitive covers bool, char, the integer kinds, double and float. Decimal, DateTime,
        /// DateTimeOffset, TimeSpan and Guid are listed explicitly because IsPrimitive is false for
        /// them. Enums are not counted as simple, so they fall through to the pass-through branch.
        /// </summary>
        private static bool IsSimpleTypeFast(Type type, Microsoft.Extensions.Logging.ILogger logger = default)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                return type.IsPrimitive
                            || type == typeof(string)
                            || type == typeof(decimal)
                            || type == typeof(DateTime)
                            || type == typeof(DateTimeOffset)
                            || type == typeof(TimeSpan)
                            || type == typeof(Guid);
            }
            finally
            {
                stopwatch.Stop();
                if (stopwatch.ElapsedMilliseconds > 10L)
                {
                    logger?.LogInformation("MvcConstant->IsSimpleTypeFast->{type}，耗时:{elapsed}毫秒", type, stopwatch.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Whitespace-only strings count as empty. ICollection is tested before IEnumerable so that
        /// counted collections are not enumerated. Other sequences are enumerated up to their first
        /// element, which starts any deferred query. Non-sequence objects are never treated as
        /// empty.
        /// </summary>
        private static bool IsEmptyFast(object value, Microsoft.Extensions.Logging.ILogger logger = default)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                switch (value)
                {
                    case null: return true;
                    case string str: return string.IsNullOrWhiteSpace(str);
                    case ICollection collection: return collection.Count is default(int);
                    case IEnumerable enumerable: return !enumerable.Cast<object>().Any();
                    default: return false; // 非集合类型，不做判断
                }
            }
            finally
            {
                stopwatch.Stop();
                if (stopwatch.ElapsedMilliseconds > 10L)
                {
                    logger?.LogInformation("MvcConstant->IsEmptyFast->{value}，耗时:{elapsed}毫秒", value, stopwatch.ElapsedMilliseconds);
                }
            }
        }

        #endregion
    }
}
