using Example.Controllers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using VelraTro.DataAccess;
using VelraTro.Model;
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

        [HttpGet("paged")]
        public PagedList Paged() => new();

        [HttpGet("envelope")]
        public ApiResult Envelope() => new() { ErrorCode = 7, Message = "自定义" };

        [HttpGet("serializable-error")]
        public IActionResult SerializableError()
        {
            ModelState.AddModelError("name", "名称错误");
            return BadRequest(ModelState);
        }

        [HttpGet("failed")]
        [UseDatabase]
        public bool Failed() => false;

        [HttpPost("helpers")]
        public async Task<object> Helpers() => new
        {
            Body = await Request.ReadBodyAsync(),
            Development = HttpContext.IsDevelopment(),
            Production = HttpContext.IsProduction(),
            Staging = HttpContext.IsStaging(),
            Preview = HttpContext.IsEnvironment("Preview"),
            Route = ControllerContext.GetCustomAttribute<RouteAttribute>()?.Template,
            Anonymous = ControllerContext.IsDefined<AllowAnonymousAttribute>(),
            Database = ControllerContext.GetCustomAttributes<UseDatabaseAttribute>()?.Count()
        };

        public class PagedList : List<int>, IPagedList
        {
            public int TotalItemCount => Count;
        }
    }

    [AllowAnonymous]
    [Route("diagnosed")]
    [DiagnosticData]
    public class DiagnosedController : ControllerBase
    {
        [HttpGet("twice")]
        [DiagnosticData]
        public int Twice() => 2;

        [HttpGet("disabled")]
        [DiagnosticData(false)]
        public int Disabled() => 0;
    }
}
