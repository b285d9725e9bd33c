/*
 * Runs the example app's features end to end over HTTP and checks the reply envelope, its error
 * codes and messages, authentication, the request log and the helpers. Most tests share one app
 * through the DevelopmentApp fixture and read replies with ReadJsonAsync, which already demands
 * status 200; the banner test starts its own app. Tests that inspect logs first call SeenAsync so
 * the request has fully finished. They use distinct paths or queries because Seen and the log
 * searches are keyed by them.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using VelraTro.IdentityModel.Tokens;
using VelraTro.Model;
using VelraTro.Mvc.Logger;

namespace VelraTro.Tests
{
    /// <summary>
    /// Started once for the test class and disposed after its last test, so state such as the
    /// captured log builds up across tests.
    /// </summary>
    public sealed class DevelopmentApp : IAsyncLifetime
    {
        public ExampleApp App { get; private set; }

        public async Task InitializeAsync() => App = await ExampleApp.StartAsync();

        public async Task DisposeAsync() => await App.DisposeAsync();
    }

    /// <summary>
    /// One test per feature of the example, run as the README starts it (Development).
    /// </summary>
    public class ExampleTests : IClassFixture<DevelopmentApp>
    {
        private readonly ExampleApp _app;

        public ExampleTests(DevelopmentApp fixture) => _app = fixture.App;

        /// <summary>
        /// These helpers read the message and errorCode fields that every reply envelope carries.
        /// </summary>
        internal static string Message(JsonElement reply) => reply.GetProperty("message").GetString();

        internal static int ErrorCode(JsonElement reply) => reply.GetProperty("errorCode").GetInt32();

        /// <summary>
        /// Gets a bearer token through the anonymous token action, with userId and accountType sent
        /// in the query.
        /// </summary>
        private async Task<string> TokenAsync(string userId, string accountType) =>
            (await _app.PostJsonAsync($"/api/account/token?userId={userId}&accountType={accountType}")).GetProperty("data").GetProperty("accessToken").GetString();

        [Fact]
        public async Task StartPrintsTheBannerServesDefaultFilesAndAllowsAnyOrigin()
        {
            // Uses its own app, because the banner prints while starting and the shared app has
            // already started; Console.Out is swapped before the start and restored in finally.
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                await using var app = await ExampleApp.StartAsync();
                Assert.Contains("示例软件 © 版权所有", writer.ToString());
                Assert.Contains("<!DOCTYPE html>", await app.Client.GetStringAsync("/"));

                // A CORS preflight from another origin must be answered with the wildcard origin.
                var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/values/int");
                preflight.Headers.Add("Origin", "http://client.test");
                preflight.Headers.Add("Access-Control-Request-Method", "GET");
                var response = await app.Client.SendAsync(preflight);
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

                // The caller's routes given to UseWebApi are mapped.
                var pipeline = new ApplicationBuilder(app.Services);
                pipeline.UseWebApi(routes => routes.MapGet("custom", context => context.Response.WriteAsync("自定义路由")), false);
                // The pipeline runs without the server, and the body is a MemoryStream so the
                // route's output can be read back.
                var http = new DefaultHttpContext { RequestServices = app.Services };
                http.Request.Method = "GET";
                http.Request.Path = "/custom";
                http.Response.Body = new MemoryStream();
                await pipeline.Build()(http);
                Assert.Equal("自定义路由", Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()));
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task PlainResultsComeBackInTheEnvelope()
        {
            // A scalar result comes back as data.value with error code 0 and the request path as
            // currentUri.
            var number = await _app.GetJsonAsync("/api/values/int");
            Assert.Equal(0, ErrorCode(number));
            Assert.True(number.GetProperty("isSuccessful").GetBoolean());
            Assert.Equal(5, number.GetProperty("data").GetProperty("value").GetInt32());
            Assert.Equal("/api/values/int", number.GetProperty("currentUri").GetString());

            // Lists come back as data.values; an empty list still succeeds but gets the no-data
            // message.
            Assert.Equal(3, (await _app.GetJsonAsync("/api/values/list")).GetProperty("data").GetProperty("values").GetArrayLength());
            var empty = await _app.GetJsonAsync("/api/values/empty");
            Assert.Equal("暂无相关数据", Message(empty));
            Assert.Equal(0, empty.GetProperty("data").GetProperty("values").GetArrayLength());
            // A false result from Bool turns into the failure error code; a null result is kept as
            // a null value.
            Assert.Equal(ApiResult.FailureCode, ErrorCode(await _app.GetJsonAsync("/api/values/bool?value=false")));
            Assert.Equal(JsonValueKind.Null, (await _app.GetJsonAsync("/api/values/null")).GetProperty("data").GetProperty("value").ValueKind);
            var exists = await _app.GetJsonAsync("/api/values/exists?value=true");
            Assert.Equal("已存在", Message(exists));
            Assert.True(exists.GetProperty("data").GetProperty("value").GetBoolean());
        }

        [Fact]
        public async Task ExceptionsBecomeFailureEnvelopesInsideAndOutsideMvc()
        {
            // Each exception kind picks its own error code; an unexpected exception still keeps
            // its message.
            var business = await _app.GetJsonAsync("/api/values/error?kind=business");
            Assert.Equal((ApiResult.FailureCode, "余额不足"), (ErrorCode(business), Message(business)));
            var unauthorized = await _app.GetJsonAsync("/api/values/error?kind=unauthorized");
            Assert.Equal((ApiResult.UnauthorizedCode, "请先登录"), (ErrorCode(unauthorized), Message(unauthorized)));
            Assert.Equal("内部错误", Message(await _app.GetJsonAsync("/api/values/error?kind=other")));

            // No endpoint matches, so Probe's closing app.Run throws outside MVC, and the reply is
            // still an envelope.
            var outside = await _app.GetJsonAsync("/no/endpoint");
            Assert.Equal((ApiResult.FailureCode, "MVC 之外的异常"), (ErrorCode(outside), Message(outside)));
        }

        [Fact]
        public async Task InvalidInputGivesOneParameterErrorPerField()
        {
            // Age 500 lies outside 1 to 120 and Name is missing, so there are exactly two entries,
            // Age and Name; the Required text contains "required", and the message comes from
            // ValidErrorMessage.
            var reply = await _app.PostJsonAsync("/api/values/model", "{\"age\":500}");
            Assert.Equal(ApiResult.InvalidCode, ErrorCode(reply));
            Assert.Equal("请检查填写的内容", Message(reply));
            var fields = reply.GetProperty("data").EnumerateArray().ToDictionary(e => e.GetProperty("paramName").GetString(), e => e.GetProperty("errorMessages")[0].GetString());
            Assert.Equal(new[] { "Age", "Name" }, fields.Keys.OrderBy(k => k));
            Assert.Contains("required", fields["Name"]);
        }

        [Fact]
        public async Task AuthorizationRefusesAnonymousAgentAndAccountType()
        {
            // Without a token the global filter refuses Me.
            Assert.Equal("未登录，请登录后再使用", Message(await _app.GetJsonAsync("/api/account/me")));
            // Local allows anonymous callers but checks the agent: curl agents, short or long,
            // pass, and a browser agent is refused.
            Assert.Equal(0, ErrorCode(await _app.GetJsonAsync("/api/account/local", ("User-Agent", "curl/8.0"))));
            Assert.Equal("非法请求", Message(await _app.GetJsonAsync("/api/account/local", ("User-Agent", "Mozilla/5.0"))));
            Assert.Equal(0, ErrorCode(await _app.GetJsonAsync("/api/account/local", ("User-Agent", "curl/8.0 (x86_64-pc-linux-gnu) libcurl/8.0"))));

            // A user token passes authentication but fails Admin's account type check, while an
            // admin token gets the result.
            var user = await TokenAsync("42", "user");
            Assert.Equal("您权限不足", Message(await _app.GetJsonAsync("/api/account/admin", ("Authorization", "Bearer " + user))));
            var admin = await TokenAsync("1", "admin");
            Assert.Equal("管理员可见", (await _app.GetJsonAsync("/api/account/admin", ("Authorization", "Bearer " + admin))).GetProperty("data").GetProperty("value").GetString());

            // A filter of the action's own, made from authorize data, combines with the global one.
            Assert.Equal("未登录，请登录后再使用", Message(await _app.GetJsonAsync("/authorize-data")));
            // With the user token, the combined filters let the call through.
            Assert.Equal(0, ErrorCode(await _app.GetJsonAsync("/authorize-data", ("Authorization", "Bearer " + user))));
        }

        [Fact]
        public async Task BearerTokenAuthenticatesLaterCallsUntilAlteredOrExpired()
        {
            // One call carries the token, a Referer and ?page=3, so every field Me reads from the
            // context is checked at once.
            var token = await TokenAsync("42", "user");
            var me = (await _app.GetJsonAsync("/api/account/me?page=3", ("Authorization", "Bearer " + token), ("Referer", "http://client.test/page"))).GetProperty("data");
            Assert.True(me.GetProperty("isAuthenticated").GetBoolean());
            Assert.Equal("42", me.GetProperty("userId").GetString());
            Assert.Equal("Bearer", me.GetProperty("scheme").GetString());
            Assert.Equal("http://client.test/page", me.GetProperty("referer").GetString());
            Assert.Equal(3, me.GetProperty("page").GetInt32());
            Assert.NotEqual(Guid.Empty, me.GetProperty("requestBatchNo").GetGuid());

            // The last four characters are replaced, so the token no longer checks out and the
            // caller counts as anonymous.
            Assert.Equal("未登录，请登录后再使用", Message(await _app.GetJsonAsync("/api/account/me", ("Authorization", "Bearer " + token[..^4] + "AAAA"))));

            // An otherwise valid ticket whose ExpiresUtc was a minute ago, written by the same
            // generator the app uses.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "42") }, "Bearer");
            var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) }, "Bearer");
            var expired = _app.Services.GetRequiredService<ISecurityTokenGenerate>().WriteToken(ticket);
            Assert.Equal("未登录，请登录后再使用", Message(await _app.GetJsonAsync("/api/account/me", ("Authorization", "Bearer " + expired))));
        }

        [Fact]
        public async Task RequestLogMasksSecretsAndUseDatabaseFillsTheDataAccessContext()
        {
            var token = await TokenAsync("42", "user");
            // Sends both the token and a cookie, so the log can be checked for neither of them
            // appearing.
            var reply = await _app.GetJsonAsync("/api/values/database", ("Authorization", "Bearer " + token), ("Cookie", "session=secret-cookie"));
            var data = reply.GetProperty("data");
            // UseDatabase set the access, the transaction flag and the user id from the token on
            // the request's context.
            Assert.Equal((1, true, "42"), (data.GetProperty("access").GetInt32(), data.GetProperty("useTransaction").GetBoolean(), data.GetProperty("userId").GetString()));

            // Waits here so the request log line is written before it is searched.
            await _app.SeenAsync("/api/values/database");
            var log = _app.Logs.Single(line => line.Contains("Api 请求日志") && line.Contains("\"action\": \"Database\""));
            // The token shows only as a mask, and neither the token nor the cookie value appears
            // anywhere in the line.
            Assert.Contains("\"accessToken\": \"******\"", log);
            Assert.DoesNotContain(token, log);
            Assert.DoesNotContain("secret-cookie", log);

            // A [Nolog] action leaves no request-log line, checked after its request has finished.
            await _app.GetJsonAsync("/api/values/nolog");
            await _app.SeenAsync("/api/values/nolog");
            Assert.DoesNotContain(_app.Logs, line => line.Contains("\"action\": \"Nolog\""));

            // The failure raised by this request is found on its data-access context as a
            // FailException with the retry message.
            await _app.GetJsonAsync("/test/failed");
            Assert.Equal("请求失败，请重试", Assert.IsType<FailException>((await _app.SeenAsync("/test/failed")).Exception).Message);

            // An IPv6 caller is logged by its own address.
            var http = new DefaultHttpContext { RequestServices = _app.Services };
            http.Request.Scheme = "http";
            http.Request.Host = new HostString("[::1]");
            http.Connection.RemoteIpAddress = IPAddress.IPv6Loopback;
            Assert.Contains("\"ip\": \"::1\"", new RequestLog(new ActionContext(http, new RouteData(), new ActionDescriptor())).ToString());
        }

        [Fact]
        public async Task DiagnosticDataIsPublished()
        {
            await _app.GetJsonAsync("/api/values/diagnostic/7");
            await _app.SeenAsync("/api/values/diagnostic/7");
            var message = _app.Logs.Single(line => line.Contains("Published DiagnosticData") && line.Contains("\"ActionName\":\"Diagnostic\""));
            Assert.Contains("\"ControllerName\":\"Values\"", message);
            Assert.Contains("\"IpAddress\":\"127.0.0.1\"", message);
        }

        [Fact]
        public async Task InterfaceMethodWithInterceptorIsCalledThroughDefaultInterceptor()
        {
            // The greeter comes from the container, so the call goes through the proxy and
            // DefaultInterceptor logs its timing under its own category.
            Assert.Equal("你好，a", (await _app.GetJsonAsync("/api/values/greet?name=a")).GetProperty("data").GetProperty("value").GetString());
            Assert.Contains(_app.Logs, line => line.Contains("DefaultInterceptor: Example.Services.Greeter.Greet，耗时"));
        }

        [Fact]
        public async Task RequestCultureSetsTheTextsAndSwaggerIsServed()
        {
            // Accept-Language picks the language of the envelope's message.
            Assert.Equal("Request succeeded!", Message(await _app.GetJsonAsync("/api/values/int", ("Accept-Language", "en"))));
            Assert.Equal("请求成功！", Message(await _app.GetJsonAsync("/api/values/int", ("Accept-Language", "zh-CN"))));
            // The Swagger document lists the values routes.
            Assert.Contains("/api/values/int", await _app.Client.GetStringAsync("/swagger/v1/swagger.json"));
        }

        [Fact]
        public async Task RequestHelpersAndTheRequestLogsData()
        {
            // The helpers action echoes the raw body and reports the environment, route, anonymous
            // flag and database access it sees.
            var reply = await _app.Client.PostAsync("/test/helpers", new StringContent("{\"text\":\"hello\"}", Encoding.UTF8, "application/json"));
            var data = (await ExampleApp.ReadJsonAsync(reply)).GetProperty("data");
            Assert.Equal("{\"text\":\"hello\"}", data.GetProperty("body").GetString());
            // Development is on because ExampleApp starts with --environment=Development.
            Assert.Equal((true, false, false, false), (data.GetProperty("development").GetBoolean(), data.GetProperty("production").GetBoolean(), data.GetProperty("staging").GetBoolean(), data.GetProperty("preview").GetBoolean()));
            Assert.Equal(("test", true, 0), (data.GetProperty("route").GetString(), data.GetProperty("anonymous").GetBoolean(), data.GetProperty("database").GetInt32()));

            // The ?case=log query keeps this call apart from the other model calls in Seen.
            await _app.PostJsonAsync("/api/values/model?case=log", "{\"name\":\"张三\",\"age\":30}");
            await _app.SeenAsync("/api/values/model?case=log");
            var log = _app.Logs.Single(line => line.Contains("\"action\": \"Model\"") && line.Contains("张三"));
            // Only the part before "response" is searched, so the name must come from the logged
            // request, not from the echoed reply.
            Assert.Contains("\"name\": \"张三\"", log[..log.IndexOf("\"response\"")]);

            // A body too large to buffer in memory, a JSON body with no action parameter and route values are logged too.
            var name = string.Concat(Enumerable.Repeat("李四", 10000));
            // 10000 repeats of a two-character name give 20000 characters, which is 60000 bytes in
            // UTF-8.
            await _app.PostJsonAsync("/api/values/model?case=large", "{\"name\":\"" + name + "\",\"age\":30}");
            await _app.SeenAsync("/api/values/model?case=large");
            log = _app.Logs.Single(line => line.Contains("\"action\": \"Model\"") && line.Contains("李四"));
            Assert.Contains("\"name\": \"" + name, log[..log.IndexOf("\"response\"")]);
            Assert.Contains("\"result\"", log);
            // The helpers request from the start of this test is logged with its JSON fields, even
            // though the action takes the body as raw text.
            await _app.SeenAsync("/test/helpers");
            log = _app.Logs.Single(line => line.Contains("\"action\": \"Helpers\""));
            Assert.Contains("\"text\": \"hello\"", log[..log.IndexOf("\"response\"")]);
            // The route value appears as kind in the logged request.
            await _app.GetJsonAsync("/test/null/int");
            await _app.SeenAsync("/test/null/int");
            log = _app.Logs.Single(line => line.Contains("\"controller\": \"Rules\"") && line.Contains("\"action\": \"Null\""));
            Assert.Contains("\"kind\": \"int\"", log[..log.IndexOf("\"response\"")]);

            // The [ApiController] reply is written without the formatter, so it is read back from the buffered response.
            await _app.PostJsonAsync("/api/checked", "{}");
            // Probe's Result is the buffered reply parsed back; it still carries InvalidCode, and
            // the log records it with errorCode 400.
            var readBack = (JsonElement)(await _app.SeenAsync("/api/checked")).Result;
            Assert.Equal(ApiResult.InvalidCode, ErrorCode(readBack));
            Assert.Contains("\"errorCode\": 400", _app.Logs.Single(line => line.Contains("\"controller\": \"Checked\"")));
        }
    }
}
