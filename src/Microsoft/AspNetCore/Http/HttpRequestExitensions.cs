/*
 * Helpers that read the request body as text and check the hosting environment through the
 * request's services. ReadBodyAsync turns on buffering and rewinds the body before and after
 * copying it, so later readers such as model binding still see the full body.
 */
using VelraTro.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Hosting;
using System.IO;
using System.Text;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Microsoft.AspNetCore.Http
{
    public static class HttpRequestExitensions
    {
        /// <summary>
        /// Returns an empty string when the body cannot be read. Otherwise the charset from
        /// Content-Type is used, or UTF-8 when none is given.
        /// </summary>
        public static async Task<string> ReadBodyAsync(this HttpRequest request, Encoding encoding = null)
        {
            string result = string.Empty;

            if (encoding == null)
            {
                encoding = GetRequestEncoding(request);
            }

            if (request.Body.CanRead)
            {
                // Buffering swaps in a seekable body, which makes the rewind below possible even
                // on streams that could not seek before.
                request.EnableBuffering();

                if (request.Body.CanSeek)
                {
                    request.Body.Seek(0L, SeekOrigin.Begin);
                }

                using (var ms = new MemoryStream())
                {
                    // Reads asynchronously, so servers that disallow synchronous IO can read it too.
                    await request.Body.CopyToAsync(ms);
                    result = encoding.GetString(ms.ToArray());
                }

                // Rewinding after the copy leaves the stream at position 0 for the next reader;
                // without it, model binding would see an empty body.
                request.EnableBuffering();

                if (request.Body.CanSeek)
                {
                    request.Body.Seek(0L, SeekOrigin.Begin);
                }
            }

            return result;
        }

        /// <summary>
        /// Each check resolves IWebHostEnvironment from the request's services and compares its
        /// environment name.
        /// </summary>
        public static bool IsDevelopment(this HttpContext context) => context.GetRequiredService<IWebHostEnvironment>().IsDevelopment();

        public static bool IsEnvironment(this HttpContext context, string environmentName) => context.GetRequiredService<IWebHostEnvironment>().IsEnvironment(environmentName);

        public static bool IsProduction(this HttpContext context) => context.GetRequiredService<IWebHostEnvironment>().IsProduction();

        public static bool IsStaging(this HttpContext context) => context.GetRequiredService<IWebHostEnvironment>().IsStaging();

        #region private

        private static Encoding GetRequestEncoding(this HttpRequest request)
        {
            // For example, "text/plain; charset=utf-16" yields UTF-16, while "application/json"
            // with no charset falls back to UTF-8.
            MediaType requestMediaType = request.ContentType != null
                                            ? new MediaType(request.ContentType)
                                            : default;
            return requestMediaType.Encoding ?? Encoding.UTF8;
        }

        #endregion
    }
}
