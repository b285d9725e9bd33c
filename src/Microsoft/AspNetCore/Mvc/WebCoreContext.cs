using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Microsoft.AspNetCore.Mvc
{
    /// <summary>
    /// The current request's MVC state; one instance per request.
    /// </summary>
    public class WebCoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebCoreContext(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The action context of the request's matched action, or null when no action was matched.
        /// </summary>
        public ActionContext ActionContext
        {
            get
            {
                var httpContext = _httpContextAccessor.HttpContext;
                var actionDescriptor = httpContext?.GetEndpoint()?.Metadata.GetMetadata<ActionDescriptor>();
                return actionDescriptor is null ? null : new ActionContext(httpContext, httpContext.GetRouteData(), actionDescriptor);
            }
        }
    }
}
