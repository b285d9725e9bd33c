using System;
using System.Collections.Generic;

namespace VelraTro.Model
{
    /// <summary>
    /// The envelope of every Web API reply. ErrorCode 0 is success; failure, invalid input and unauthorized calls
    /// each have their own code.
    /// </summary>
    public class ApiResult
    {
        public const int SucceedCode = 0;
        public const int FailureCode = 500;
        public const int InvalidCode = 400;
        public const int UnauthorizedCode = 401;

        private const string FailureMessage = "请求失败，请重试";

        public int ErrorCode { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The request path, filled outside Production and Preview.
        /// </summary>
        public string CurrentUri { get; set; }

        public bool IsSuccessful => ErrorCode == SucceedCode;

        public object Data { get; set; }

        public static ApiResult SucceedResult(string message) => SucceedResult(message, null);

        public static ApiResult SucceedResult(string message, object data) => new ApiResult { ErrorCode = SucceedCode, Message = message, Data = data };

        public static ApiResult FailureResult() => FailureResult(FailureMessage);

        public static ApiResult FailureResult(string message) => new ApiResult { ErrorCode = FailureCode, Message = message };

        public static ApiResult FailureResult(Exception exception) => FailureResult(exception.Message);

        public static ApiResult<T> FailureResult<T>() => new ApiResult<T> { ErrorCode = FailureCode, Message = FailureMessage };

        public static ApiResult InvalidResult(string message) => new ApiResult { ErrorCode = InvalidCode, Message = message };

        public static ApiResult InvalidResult(IList<ParameterError> errors) => InvalidResult(L.Get("Request_Parameter_Failed", "请求参数验证不通过"), errors);

        /// <summary>
        /// The invalid reply, with one ParameterError per field as its data.
        /// </summary>
        public static ApiResult InvalidResult(string message, IList<ParameterError> errors) => new ApiResult { ErrorCode = InvalidCode, Message = message, Data = errors };

        public static ApiResult UnauthorizedResult(string message) => new ApiResult { ErrorCode = UnauthorizedCode, Message = message };
    }

    /// <summary>
    /// The envelope whose data is of the declared reply type.
    /// </summary>
    public class ApiResult<T> : ApiResult
    {
        public new T Data
        {
            get => base.Data is T value ? value : default;
            set => base.Data = value;
        }
    }
}
