/*
 * Builds a JSON description of one HTTP exchange for logging: method, client IP, host, controller
 * and action, user id, masked credentials, headers, request data, response status and result, and
 * timing. Nothing is read in the constructors. ToString or ToStringAsync first runs InitAsync,
 * which fills the properties from the stored context, then serializes the object. The base class
 * works from an MVC ActionContext, while the generic subclass works from a bare HttpContext and
 * reads the request data and result as TRequest and TResponse. Authorization and cookie headers,
 * and the authentication parameter, are replaced with a fixed mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using VelraTro.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Net.Http.Headers;

namespace VelraTro.Mvc.Logger
{
    // ReSharper disable once InconsistentNaming
    [System.Serializable]
    public class RequestLog
    {
        #region Properties

        private readonly ActionContext ActionContext;

        private static readonly JsonSerializerOptions _jsonSerializerOptions = new ()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            IgnoreReadOnlyProperties = true,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true, // 缩进
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// MaskHeader matches these header names case-insensitively.
        /// </summary>
        private static readonly string[] _sensitiveHeaders = { HeaderNames.Authorization, HeaderNames.Cookie, HeaderNames.SetCookie };

        /// <summary>
        /// GET/POST/PUT/DELETE
        /// </summary>
        public string Method { get; set; } = System.Net.WebRequestMethods.Http.Get;

        /// <summary>
        /// Kept only when InitAsync finds no request; otherwise it is replaced, possibly by null.
        /// </summary>
        public string IP { get; set; } = "0.0.0.0";

        public string Host { get; set; } = "";

        public string Controller { get; set; }

        public string Action { get; set; }

        public string UserId { get; set; }

        /// <summary>
        /// Basic/Bearer
        /// </summary>
        public string TokenType { get; set; }

        public string AccessToken { get; set; }

        public RequestInfo Request { get; set; }

        public ResponseInfo Response { get; set; }

        public abstract class BaseInfo
        {
            public IDictionary<string, string> Headers { get; set; }
        }

        public class RequestInfo : BaseInfo
        {
            public object Data { get; set; }
        }

        public class ResponseInfo : BaseInfo
        {
            public System.Net.HttpStatusCode StatusCode { get; set; }
            public object Result { get; set; }
        }

        /// <summary>
        /// Both default to construction time. InitAsync replaces BeginTime with the stored request
        /// start and sets EndTime when it finishes.
        /// </summary>
        public System.DateTime BeginTime { get; set; } = System.DateTime.Now;
        public System.DateTime EndTime { get; set; } = System.DateTime.Now;
        //耗时
        public string Elapsed
        {
            // Units larger than milliseconds appear only when non-zero, and milliseconds always
            // appear. For example, 1 min 5.25 s gives 1分5秒250毫秒, 0.5 s gives 500毫秒, and 1 day 3
            // min gives 1天3分0毫秒.
            get
            {
                //时间差计算
                var _elapsed = EndTime - BeginTime;

                var _result = new StringBuilder();
                if (_elapsed.Days > 0)
                {
                    _result.AppendFormat("{0}天", _elapsed.Days);
                }
                if (_elapsed.Hours > 0)
                {
                    _result.AppendFormat("{0}时", _elapsed.Hours);
                }
                if (_elapsed.Minutes > 0)
                {
                    _result.AppendFormat("{0}分", _elapsed.Minutes);
                }
                if (_elapsed.Seconds > 0)
                {
                    _result.AppendFormat("{0}秒", _elapsed.Seconds);
                }
                _result.AppendFormat("{0}毫秒", _elapsed.Milliseconds);

                return _result.ToString();
            }
        }

        #endregion Properties
        public RequestLog()
        {
        }

        public RequestLog(ActionContext context)
        {
            ActionContext = context;
        }

        /// <summary>
        /// Each call reruns InitAsync, so EndTime and Elapsed reflect the time of the latest call.
        /// </summary>
        public override string ToString()
        {
            // Waits for InitAsync, as ToStringAsync does, so every field is filled before serializing.
            InitAsync().GetAwaiter().GetResult();

            return JsonSerializer.Serialize(this, _jsonSerializerOptions);
        }

        public async Task<string> ToStringAsync()
        {
            await InitAsync().ConfigureAwait(false);

            return JsonSerializer.Serialize(this, _jsonSerializerOptions);
        }

        /// <summary>
        /// Null or empty values pass through unchanged; any other value becomes the same six
        /// asterisks, so its length is not revealed.
        /// </summary>
        protected static string MaskSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? value : "******";
        }

        protected static string MaskHeader(string key, string value)
        {
            return _sensitiveHeaders.Contains(key, StringComparer.OrdinalIgnoreCase) ? MaskSecret(value) : value;
        }

        protected virtual async Task InitAsync()
        {
            // Uses the start time that DefaultControllerHandler.Create stored in Items; without
            // that entry, BeginTime stays at construction time.
            if (ActionContext?.HttpContext?.Items[nameof(BeginTime)] is { } _beginTime)
            {
                BeginTime = _beginTime.ToDateTime();
            }

            var _request = ActionContext?.HttpContext?.Request;
            var _response = ActionContext?.HttpContext?.Response;

            if (_request is { })
            {
                // A missing method is logged as GET, and every method is upper-cased.
                Method = (_request.Method ?? System.Net.WebRequestMethods.Http.Get).ToUpper();

                // StringValues.ToString joins multi-valued headers into one string, with commas
                // between the values.
                Request = new RequestInfo
                {
                    Headers = _request.Headers?.ToDictionary(item => item.Key, item => MaskHeader(item.Key, item.Value.ToString())),
                };

                Host = _request.Url()?.Host;
                // IPv4-mapped IPv6 addresses are logged in dotted IPv4 form, other addresses as they are.
                IP = _request.RemoteIpAddress()?.Normalize()?.ToString();

                // The scheme is logged as is, and its parameter is masked.
                if (_request.GetAuthentication() is { } _auth)
                {
                    TokenType = _auth.Scheme;
                    AccessToken = MaskSecret(_auth.Parameter);
                }
            }

            // Created even without a response, in which case the status is recorded as 0.
            Response = new ResponseInfo
            {
                StatusCode = (System.Net.HttpStatusCode)(_response?.StatusCode ?? 0),
            };
            if (_response is { })
            {
                Response.Headers = _response.Headers?.ToDictionary(item => item.Key, item => MaskHeader(item.Key, item.Value.ToString()));
            }

            // Controller and action names are only available when the action descriptor is a
            // controller action.
            if (ActionContext?.ActionDescriptor is ControllerActionDescriptor _descriptor)
            {
                Controller = _descriptor?.ControllerName;
                Action = _descriptor?.ActionName;
            }

            // UserId is only set for an authenticated claims identity.
            if (ActionContext?.HttpContext?.User?.Identity is ClaimsIdentity _identity && _identity.IsAuthenticated)
            {
                UserId = _identity.GetUserId();
            }

            // Request stays null when there was no request, and then no request data is read.
            if (Request is { })
            {
                Request.Data = await ActionContext.RequestDataAsync().ConfigureAwait(false);
            }
            Response.Result = ActionContext.Result();
            // Stamped last, so the elapsed time includes reading the request data and the result.
            EndTime = System.DateTime.Now;
        }
    }

    /// <summary>
    /// Fills the same fields as the base class, but gathers them from an HttpContext directly.
    /// Controller and action names are not filled, and the request data and result are read as
    /// TRequest and TResponse.
    /// </summary>
    public class RequestLog<TRequest, TResponse> : RequestLog
    {
        private readonly HttpContext _context;

        public RequestLog(HttpContext context)
        {
            _context = context;
        }

        protected override async Task InitAsync()
        {
            // Same start-time lookup in Items as the base class.
            if (_context?.Items[nameof(BeginTime)] is { } _beginTime)
            {
                BeginTime = _beginTime.ToDateTime();
            }

            var _request = _context?.Request;
            var _response = _context?.Response;

            if (_request is { })
            {
                Method = (_request.Method ?? System.Net.WebRequestMethods.Http.Get).ToUpper();

                Request = new RequestInfo
                {
                    Headers = _request.Headers?.ToDictionary(item => item.Key, item => MaskHeader(item.Key, item.Value.ToString())),
                };

                Host = _request.Url()?.Host;
                IP = _request.RemoteIpAddress()?.Normalize()?.ToString();

                if (_request.GetAuthentication() is { } _auth)
                {
                    TokenType = _auth.Scheme;
                    AccessToken = MaskSecret(_auth.Parameter);
                }
            }

            Response = new ResponseInfo
            {
                StatusCode = (System.Net.HttpStatusCode)_context.Response.StatusCode,
            };
            if (_response is { })
            {
                Response.Headers = _response.Headers?.ToDictionary(item => item.Key, item => MaskHeader(item.Key, item.Value.ToString()));
            }

            if (_context?.User?.Identity is ClaimsIdentity _identity && _identity.IsAuthenticated)
            {
                UserId = _identity.GetUserId();
            }

            Request.Data = await _context.RequestDataAsync<TRequest>().ConfigureAwait(false);
            Response.Result = _context.Result<TResponse>();
            EndTime = System.DateTime.Now;
        }
    }
}
