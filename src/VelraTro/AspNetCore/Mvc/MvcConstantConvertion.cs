/*
 * Holds the response-result key and the per-type converters that ToResult tries before its generic
 * fallback. A bool maps to a success result or to FailureResult with no payload. An Exists maps to
 * a success result whose message is its True or False text and whose payload is { Value }. A
 * ValidationProblemDetails maps to an invalid result that lists each field's error messages.
 */
namespace VelraTro.AspNetCore.Mvc
{
    using VelraTro.Model;
    using Microsoft.AspNetCore.Mvc;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    static partial class MvcConstant
    {
        internal const string ResponseResultKey = "VelraTro.WebApi.Response.Result";

        private static readonly Dictionary<Type, Func<object, ApiResult>> _converters = new Dictionary<Type, Func<object, ApiResult>>
        {
            [typeof(bool)] = value => (bool)value ? ApiResult.SucceedResult(L.Get("Request_Successful", "请求成功！")) : ApiResult.FailureResult(),
            [typeof(Exists)] = value =>
            {
                var exis = (Exists)value;
                return ApiResult.SucceedResult(exis.Value ? exis.True : exis.False, new
                {
                    Value = exis.Value
                });
            },
            [typeof(ValidationProblemDetails)] = value =>
            {
                // Each Errors entry becomes one ParameterError holding the field name and its
                // messages in a new list. For example, a field with two messages yields one entry
                // containing two strings.
                var @params = ((ValidationProblemDetails)value).Errors
                .Select(item => new ParameterError
                {
                    ParamName = item.Key,
                    ErrorMessages = new List<string>(item.Value.Length).Also(m => { m.AddRange(item.Value); })
                })
                .ToList();

                var message = L.Get("Request_Parameter_Failed", "请求参数验证不通过");
                return ApiResult.InvalidResult(message, @params);
            }
        };
    }
}
