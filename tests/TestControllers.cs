/*
 * Controllers added to the example host only for the tests, giving the host-level rule tests
 * endpoints the example lacks: null results with declared types, an empty paged list, a custom
 * envelope, a model-state bad request, the request and context helpers, an authorize filter built
 * by a filter factory, and diagnostic data declared on both controller and action.
 */
using Example.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.DataAccess;
using VelraTro.Model;
using VelraTro.Mvc.Filters;
using VelraTro.WebApi.Filters;

namespace VelraTro.Tests
{
    /// <summary>
    /// Replies that the example has no action for, so that the tests can reach the library's rules for them.
    /// </summary>
    [AllowAnonymous]
    [Route("test")]
    public class RulesController : ControllerBase
    {
        /// <summary>
        /// No data, declared as the named type.
        /// </summary>
        [HttpGet("null/{kind}")]
        public IActionResult Null(string kind) => new ObjectResult(null)
        {
            DeclaredType = kind switch
            {
                "bool" => typeof(bool),
                "exists" => typeof(Exists),
                "int" => typeof(int?),
                "list" => typeof(List<int>),
                _ => typeof(SampleModel)
            }
        };

        /// <summary>
        /// An empty list, so the formatter sees no items but still a list type.
        /// </summary>
        [HttpGet("paged")]
        public PagedList Paged() => new();

        [HttpGet("envelope")]
        public ApiResult Envelope() => new() { ErrorCode = 7, Message = "自定义" };

        [HttpGet("serializable-error")]
        public IActionResult SerializableError()
        {
            // Adding the error under "name" and passing ModelState to BadRequest gives the
            // SerializableError shape, unlike automatic validation.
            ModelState.AddModelError("name", "名称错误");
            return BadRequest(ModelState);
        }

        [HttpGet("failed")]
        [UseDatabase]
        public bool Failed() => false;

        [HttpPost("helpers")]
        public async Task<object> Helpers()
        {
            // The body is read as the server's default allows: with no synchronous IO.
            var bodyControl = HttpContext.Features.Get<IHttpBodyControlFeature>();
            // AllowSynchronousIO is set to false before the read and back to true after it, so
            // ReadBodyAsync must work without synchronous IO.
            bodyControl.AllowSynchronousIO = false;
            var body = await Request.ReadBodyAsync();
            bodyControl.AllowSynchronousIO = true;
            // Gathers every helper's result in one object so that a single request checks them
            // all.
            return new
            {
                Body = body,
                Development = HttpContext.IsDevelopment(),
                Production = HttpContext.IsProduction(),
                Staging = HttpContext.IsStaging(),
                Preview = HttpContext.IsEnvironment("Preview"),
                Route = ControllerContext.GetCustomAttribute<RouteAttribute>()?.Template,
                Anonymous = ControllerContext.IsDefined<AllowAnonymousAttribute>(),
                Database = ControllerContext.GetCustomAttributes<UseDatabaseAttribute>()?.Count()
            };
        }

        public class PagedList : List<int>, IPagedList
        {
            /// <summary>
            /// The total is the list's own Count, so an empty page reports 0.
            /// </summary>
            public int TotalItemCount => Count;
        }
    }

    /// <summary>
    /// Authorized by a filter of its own made from authorize data, beside the global one.
    /// </summary>
    [Route("authorize-data")]
    public class AuthorizeDataController : ControllerBase
    {
        /// <summary>
        /// Only the factory attribute is declared here; the global authorize filter applies as
        /// well.
        /// </summary>
        [HttpGet]
        [AuthorizeDataFilter]
        public int Get() => 1;
    }

    public class AuthorizeDataFilterAttribute : Attribute, IFilterFactory
    {
        /// <summary>
        /// IsReusable lets MVC cache the created filter and reuse it across requests.
        /// </summary>
        public bool IsReusable => true;

        /// <summary>
        /// Builds the filter from the policy provider and one default AuthorizeAttribute, which
        /// names no policy or roles, as its authorize data.
        /// </summary>
        public IFilterMetadata CreateInstance(IServiceProvider services) =>
            new ApiAuthorizeAttribute(services.GetRequiredService<IAuthorizationPolicyProvider>(), new[] { new AuthorizeAttribute() });
    }

    /// <summary>
    /// The attribute on the class together with the one on Twice lets the tests check that
    /// recording happens once.
    /// </summary>
    [AllowAnonymous]
    [Route("diagnosed")]
    [DiagnosticData]
    public class DiagnosedController : ControllerBase
    {
        [HttpGet("twice")]
        [DiagnosticData]
        public int Twice() => 2;

        /// <summary>
        /// Passing false turns recording off for this action despite the attribute on the
        /// controller.
        /// </summary>
        [HttpGet("disabled")]
        [DiagnosticData(false)]
        public int Disabled() => 0;
    }
}
