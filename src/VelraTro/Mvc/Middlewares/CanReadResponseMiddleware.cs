/*
 * Prepares each request so its bodies can be read back later. It turns on request-body buffering,
 * calls SetRequestBatchNo on the context, and swaps the response body for a
 * MemoryWrappedHttpResponseStream around the original when that body cannot both read and seek.
 * All of this happens before the next delegate runs, so every later component writes into the
 * wrapper.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VelraTro.Mvc.Middlewares
{
    /// <summary>
    /// CanReadResponseMiddleware
    /// </summary>
    public class CanReadResponseMiddleware
    {
        #region Fields

        private readonly RequestDelegate _next;
        private readonly ILogger _logger;
        #endregion

        #region Constructors

        /// <summary>
        /// CanReadResponseMiddleware
        /// </summary>
        /// <param name="next"></param>
        /// <param name="logger"></param>
        public CanReadResponseMiddleware(RequestDelegate next, ILogger<CanReadResponseMiddleware> logger)
        {
            _next = next;
            _logger = logger;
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
            // Buffering lets later components rewind the request body and read it again from the
            // start.
            context.Request.EnableBuffering();

            context.SetRequestBatchNo();

            await ResponseEnableRewindAsync(context.Response).ConfigureAwait(false);

            await _next.Invoke(context).ConfigureAwait(false);
        }

        private Task ResponseEnableRewindAsync(HttpResponse response)
        {
            // Only a body lacking read or seek support is wrapped; a stream that already supports
            // both is left in place.
            if (!response.Body.CanRead || !response.Body.CanSeek)
            {
                response.Body = new MemoryWrappedHttpResponseStream(response.Body);
            }

            return Task.CompletedTask;
        }
        #endregion
    }
}
