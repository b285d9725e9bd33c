/*
 * Each action returns or throws something plain, so the tests can see what the global filters turn
 * it into; no action keeps state.
 */
using Example.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using VelraTro.DataAccess;
using VelraTro.Model;
using VelraTro.WebApi.Filters;

namespace Example.Controllers
{
    /// <summary>
    /// Plain results that the library wraps in its reply envelope, errors, validation and the request hooks.
    /// </summary>
    [AllowAnonymous]
    [Route("api/values")]
    public class ValuesController : ControllerBase
    {
        [HttpGet("int")]
        public int Int() => 5;

        [HttpGet("string")]
        public string Text() => "示例";

        [HttpGet("list")]
        public List<int> List() => new() { 1, 2, 3 };

        [HttpGet("empty")]
        public List<int> EmptyList() => new();

        /// <summary>
        /// A false result comes back with the failure error code, and true comes back as success.
        /// </summary>
        [HttpGet("bool")]
        public bool Bool(bool value) => value;

        [HttpGet("null")]
        public string Null() => null;

        /// <summary>
        /// The envelope's message is True or False, chosen by Value, so value=true gives "已存在".
        /// </summary>
        [HttpGet("exists")]
        public Exists Exists(bool value) => new() { Value = value, True = "已存在", False = "不存在" };

        [HttpGet("error")]
        public int Error(string kind) => kind switch
        {
            "business" => throw new BusinessException("余额不足"),
            "unauthorized" => throw new UnauthorizedException("请先登录"),
            _ => throw new InvalidOperationException("内部错误")
        };

        [HttpPost("model")]
        [ValidErrorMessage("请检查填写的内容")]
        public SampleModel Model([FromBody] SampleModel model) => model;

        [HttpGet("database")]
        [UseDatabase(Access.Write, true)]
        public object Database([FromServices] IDataAccessContext context) => new { context.Access, context.UseTransaction, context.UserId };

        [HttpGet("nolog")]
        [Nolog]
        public string Nolog() => "不记录日志";

        [HttpGet("diagnostic/{id}")]
        [DiagnosticData(Description = "诊断示例")]
        public int Diagnostic(int id) => id;

        [HttpGet("greet")]
        public string Greet([FromServices] IGreeter greeter, string name) => greeter.Greet(name);
    }
}
