/*
 * Tests the library's rules in two ways. HostRuleTests send requests to one shared Development
 * host, reaching the example's controllers and the test-only controllers. UnitRuleTests build
 * contexts, configurations and values by hand and call extensions and middleware directly. The
 * shared host's log keeps growing across tests, so log checks filter on an action name.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Example.Controllers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VelraTro.AspNetCore.Mvc;
using VelraTro.Common;
using VelraTro.IpGeoLocation;
using VelraTro.Model;
using VelraTro.Mvc.Filters;
using VelraTro.Mvc.Middlewares;
using static VelraTro.Tests.ExampleTests;

namespace VelraTro.Tests
{
    /// <summary>
    /// The rules the example's features rest on, reached through the running example.
    /// </summary>
    public class HostRuleTests : IClassFixture<DevelopmentApp>
    {
        /// <summary>
        /// xUnit creates the fixture once for the whole class, so every test here talks to the same
        /// running host.
        /// </summary>
        private readonly ExampleApp _app;

        public HostRuleTests(DevelopmentApp fixture) => _app = fixture.App;

        [Fact]
        public async Task JsonResponseFormatter_MapsNoDataByTheDeclaredTypeAndKeepsEnvelopes()
        {
            // A null result with a declared bool or Exists becomes a failure code, while int? and
            // List<int> keep a success envelope whose inner value or list is null.
            Assert.Equal(ApiResult.FailureCode, ErrorCode(await _app.GetJsonAsync("/test/null/bool")));
            Assert.Equal(ApiResult.FailureCode, ErrorCode(await _app.GetJsonAsync("/test/null/exists")));
            Assert.Equal(JsonValueKind.Null, (await _app.GetJsonAsync("/test/null/int")).GetProperty("data").GetProperty("value").ValueKind);
            Assert.Equal(JsonValueKind.Null, (await _app.GetJsonAsync("/test/null/list")).GetProperty("data").GetProperty("data").ValueKind);
            // A null model gives code 0, the no-data message and null data.
            var model = await _app.GetJsonAsync("/test/null/model");
            Assert.Equal((0, "暂无相关数据", JsonValueKind.Null), (ErrorCode(model), Message(model), model.GetProperty("data").ValueKind));

            // An empty paged list still gets the no-data message, but its data stays an array.
            var paged = await _app.GetJsonAsync("/test/paged");
            Assert.Equal(("暂无相关数据", JsonValueKind.Array), (Message(paged), paged.GetProperty("data").ValueKind));
            // An ApiResult returned by the action keeps its own code and message; only currentUri
            // is filled with the request path.
            var envelope = await _app.GetJsonAsync("/test/envelope");
            Assert.Equal((7, "自定义", "/test/envelope"), (ErrorCode(envelope), Message(envelope), envelope.GetProperty("currentUri").GetString()));
        }

        [Fact]
        public async Task ApiResultFilterAttribute_RewritesBothBadRequestShapes()
        {
            // Two shapes of bad request: model validation of a body without a name, and
            // BadRequest(ModelState). Both must come out as InvalidCode with a single parameter
            // error.
            foreach (var reply in new[] { await _app.PostJsonAsync("/api/checked", "{\"age\":30}"), await _app.GetJsonAsync("/test/serializable-error") })
            {
                Assert.Equal(ApiResult.InvalidCode, ErrorCode(reply));
                var error = Assert.Single(reply.GetProperty("data").EnumerateArray());
                // The case is ignored because the two shapes may spell the parameter name
                // differently.
                Assert.Equal("name", error.GetProperty("paramName").GetString(), ignoreCase: true);
            }
        }

        [Fact]
        public async Task DiagnosticData_RecordsOnceForControllerAndActionAndNotWhenDisabled()
        {
            // DiagnosedController carries the attribute on the class and on Twice, so the single
            // log line proves it is recorded once and not twice.
            await _app.GetJsonAsync("/diagnosed/twice");
            await _app.GetJsonAsync("/diagnosed/disabled");
            await _app.SeenAsync("/diagnosed/disabled");
            Assert.Single(_app.Logs, line => line.Contains("Published DiagnosticData") && line.Contains("\"ActionName\":\"Twice\""));
            Assert.DoesNotContain(_app.Logs, line => line.Contains("Published DiagnosticData") && line.Contains("\"ActionName\":\"Disabled\""));
        }

        [Fact]
        public async Task AuthorizeBaseAttribute_RefusesAnAddressOutsideTheListAndAMissingAgent()
        {
            // Two refusal cases: an address outside the allowed list with an agent, and loopback
            // with an empty User-Agent.
            foreach (var (address, agent) in new[] { ("192.0.2.10", "curl/8.0"), ("127.0.0.1", "") })
            {
                // RequestServices comes from the running host so the filter can resolve its
                // services, even though the request never goes through the pipeline.
                var http = new DefaultHttpContext { RequestServices = _app.Services };
                http.Request.Scheme = "http";
                http.Request.Host = new HostString("localhost");
                http.Connection.RemoteIpAddress = IPAddress.Parse(address);
                http.Request.Headers.UserAgent = agent;
                // The descriptor points at AccountController.Local so that the filter sees that
                // action's metadata.
                var descriptor = new ControllerActionDescriptor { MethodInfo = typeof(AccountController).GetMethod(nameof(AccountController.Local)), ControllerTypeInfo = typeof(AccountController).GetTypeInfo() };
                var context = new AuthorizationFilterContext(new ActionContext(http, new RouteData(), descriptor), new List<IFilterMetadata>());

                // The filter is called directly and reports refusal only by setting
                // context.Result.
                await new ApiAuthorizeAttribute().OnAuthorizationAsync(context);

                Assert.Equal("非法请求", ((ApiResult)Assert.IsType<ObjectResult>(context.Result).Value).Message);
            }
        }
    }

    /// <summary>
    /// The rules the example's features rest on, called directly.
    /// </summary>
    public class UnitRuleTests
    {
        [Fact]
        public void MvcConstant_WrapsEachKindOfValueByItsRule()
        {
            // Serializes only Data, so the wrapper shape chosen for each kind of value can be
            // compared as JSON.
            string Data(object value) => JsonSerializer.Serialize(value.ToResult().Data);

            Assert.Equal(("暂无相关数据", null), (((object)null).ToResult().Message, ((object)null).ToResult().Data));
            // true maps to code 0 and false to FailureCode.
            Assert.Equal((0, ApiResult.FailureCode), (true.ToResult().ErrorCode, false.ToResult().ErrorCode));
            var exists = new Exists { Value = false, True = "有", False = "没有" }.ToResult();
            // A false Value picks the False text as the message, and the data serializes to Value
            // alone, without the two texts.
            Assert.Equal(("没有", "{\"Value\":false}"), (exists.Message, JsonSerializer.Serialize(exists.Data)));
            var invalid = new ValidationProblemDetails(new Dictionary<string, string[]> { ["Name"] = new[] { "必填" } }).ToResult();
            // Each key of the validation errors becomes one ParameterError under InvalidCode.
            Assert.Equal((ApiResult.InvalidCode, "Name"), (invalid.ErrorCode, ((IList<ParameterError>)invalid.Data).Single().ParamName));
            // A scalar is wrapped as {"Value":5} and an array as {"Values":[1]}.
            Assert.Equal("{\"Value\":5}", Data(5));
            Assert.Equal("{\"Values\":[1]}", Data(new[] { 1 }));
            Assert.Equal("暂无相关数据", "".ToResult().Message);
            var model = new SampleModel { Name = "a" };
            // Assert.Same shows that a model is passed through as the same instance, not copied.
            Assert.Same(model, model.ToResult().Data);
        }

        [Fact]
        public async Task RestrictionAccessMiddleware_ChecksPathSegmentsCountriesAndBlocksOnErrorOnlyWhenAsked()
        {
            // Builds a configuration from "key=value" strings; Split('=') means a value cannot
            // contain '=', and a repeated key makes ToDictionary throw.
            async Task<bool> PassesAsync(string path, params string[] settings)
            {
                var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings.Select(item => item.Split('=')).ToDictionary(item => item[0], item => item[1])).Build();
                var services = new ServiceCollection().AddSingleton<IIpGeoLocationClient>(new ConfigurationIpGeoLocationClient(configuration)).BuildServiceProvider();
                var passed = false;
                // The next delegate only flags that the request was let through.
                var middleware = new RestrictionAccessMiddleware(_ => { passed = true; return Task.CompletedTask; }, NullLogger<RestrictionAccessMiddleware>.Instance, configuration, services);
                var context = new DefaultHttpContext { RequestServices = services };
                context.Request.Path = path;
                context.Connection.RemoteIpAddress = IPAddress.Loopback;
                // A MemoryStream body makes any refusal written by the middleware measurable.
                context.Response.Body = new MemoryStream();
                await middleware.InvokeAsync(context);
                // Ties the two outcomes together: passing must write nothing, and blocking must
                // write a reply.
                Assert.Equal(passed, context.Response.Body.Length == 0);
                return passed;
            }

            // Gives the loopback address an entry in the in-memory geolocation data.
            const string country = "IpGeoLocation:0:ip=127.0.0.1";
            // Blocked: the path matches /api regardless of case, the country list uses a
            // full-width comma, and CN matches cn.
            Assert.False(await PassesAsync("/API/orders", "RestrictionAccess:Countries=us，cn", "RestrictionAccess:Path=/api", country, "IpGeoLocation:0:country=CN"));
            // /apix passes because it is not under the /api segment, even though it starts with
            // the same letters.
            Assert.True(await PassesAsync("/apix", "RestrictionAccess:Countries=cn", "RestrictionAccess:Path=/api", country, "IpGeoLocation:0:country=CN"));
            // With no Path set, /api is still checked, and the country is read from country_code
            // as well.
            Assert.False(await PassesAsync("/api", "RestrictionAccess:Countries=cn", country, "IpGeoLocation:0:country_code=cn"));
            Assert.True(await PassesAsync("/api", "RestrictionAccess:Countries=cn", "RestrictionAccess:Enabled=false", country, "IpGeoLocation:0:country=CN"));
            // An unparsable address rule makes IsMatch throw; BlockOnError decides whether that
            // error refuses the request (true) or lets it through (false).
            Assert.False(await PassesAsync("/api", "RestrictionAccess:IpAddress=no-address", "RestrictionAccess:BlockOnError=true"));
            Assert.True(await PassesAsync("/api", "RestrictionAccess:IpAddress=no-address", "RestrictionAccess:BlockOnError=false"));
        }

        [Fact]
        public void IsMatch_TakesAddressesAndCidrRangesAndMapsIPv4InIPv6()
        {
            var loopback = IPAddress.Parse("127.0.0.1");
            Assert.True(loopback.IsMatch("10.1.1.1；127.0.0.0/8"));
            // An IPv4-mapped IPv6 form of the address still matches the plain IPv4 entry.
            Assert.True(loopback.MapToIPv6().IsMatch("127.0.0.1"));
            Assert.False(loopback.IsMatch("127.0.0.2, 128.0.0.0/8"));
            // An invalid entry throws FormatException instead of being skipped.
            Assert.Throws<FormatException>(() => loopback.IsMatch("no-address"));
        }

        [Fact]
        public void GetConfigTimeSpan_ReadsTimeSpansAndTheShortFormElseTheDefault()
        {
            // ConfigHelper.Configuration is static, shared state, so it is saved here and restored
            // in finally.
            var configuration = ConfigHelper.Configuration;
            try
            {
                ConfigHelper.Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["span"] = "01:30:00", ["days"] = "2d", ["hours"] = "12h", ["minutes"] = "30m", ["seconds"] = "45s", ["bad"] = "2w"
                }).Build();
                // "2w" has no known suffix and "missing" has no value, so both fall back;
                // "01:30:00" parses as 90 minutes.
                var fallback = TimeSpan.FromDays(14);
                Assert.Equal(
                    new[] { TimeSpan.FromMinutes(90), TimeSpan.FromDays(2), TimeSpan.FromHours(12), TimeSpan.FromMinutes(30), TimeSpan.FromSeconds(45), fallback, fallback },
                    new[] { "span", "days", "hours", "minutes", "seconds", "bad", "missing" }.Select(key => ConfigHelper.GetConfigTimeSpan(key, fallback)));
            }
            finally
            {
                ConfigHelper.Configuration = configuration;
            }
        }

        [Fact]
        public void SetRequestBatchNo_KeepsOneNumberPerRequest()
        {
            var context = new DefaultHttpContext();
            // A fresh context has no number yet and reads as Guid.Empty.
            Assert.Equal(Guid.Empty, context.Request.RequestBatchNo());
            context.SetRequestBatchNo();
            var first = context.Request.RequestBatchNo();
            // The second call keeps the first number, as the equality check below shows.
            context.SetRequestBatchNo();
            Assert.NotEqual(Guid.Empty, first);
            Assert.Equal(first, context.Request.RequestBatchNo());
        }
    }
}
