/*
 * Starts the example host with settings passed as command-line arguments and checks their effects
 * over HTTP: cookie sign-in and the login-path redirect, an IP restriction rule, and Production
 * hiding error details and the Swagger document. Each test starts its own app and disposes it
 * through await using, so one test's settings never reach another.
 */
using System.Net;
using System.Text.Json;
using VelraTro.Model;
using static VelraTro.Tests.ExampleTests;

namespace VelraTro.Tests
{
    /// <summary>
    /// The example started with other settings, as the README sets them on the command line.
    /// </summary>
    public class HostSettingTests
    {
        [Fact]
        public async Task CookieSignInAuthenticatesAndAnonymousPagesAreRedirectedToLoginPath()
        {
            // Both settings override the host's configuration for this app only, which moves the
            // login redirect to /index.html.
            await using var app = await ExampleApp.StartAsync("--Cookie:LoginPath=/index.html", "--Cookie:ExpireTimeSpan=2h");
            var signIn = await app.Client.PostAsync("/api/account/signin?userId=7&accountType=user", null);
            // Single demands exactly one authentication cookie header; only its name=value part is
            // sent back below, because a client does not return attributes such as path.
            var cookie = signIn.Headers.GetValues("Set-Cookie").Single(value => value.StartsWith(".AspNetCore.Cookies="));
            Assert.Contains("path=/", cookie);

            var me = await app.GetJsonAsync("/api/account/me", ("Cookie", cookie.Split(';')[0]));
            Assert.Equal("7", me.GetProperty("data").GetProperty("userId").GetString());

            // Without the cookie, a plain request gets a 302 to the configured login path instead
            // of a 401.
            var redirect = await app.Client.GetAsync("/api/account/me");
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            Assert.Equal("/index.html", redirect.Headers.Location.OriginalString);
            // The same anonymous call marked with X-Requested-With gets a JSON reply carrying the
            // message rather than a redirect.
            Assert.Equal("未登录，请登录后再使用", Message(await app.GetJsonAsync("/api/account/me", ("X-Requested-With", "XMLHttpRequest"))));
        }

        [Fact]
        public async Task AnAddressInTheRuleIsBlockedUnderItsPathOnly()
        {
            await using var app = await ExampleApp.StartAsync("--RestrictionAccess:IpAddress=10.0.0.0/8;127.0.0.0/8");
            var blocked = await app.GetJsonAsync("/api/values/int");
            Assert.Equal((ApiResult.FailureCode, "Access Denied: Your IP address [127.0.0.1] is restricted."), (ErrorCode(blocked), Message(blocked)));
            // The root page still returns HTML, so the same address is not refused on every path.
            Assert.Contains("<!DOCTYPE html>", await app.Client.GetStringAsync("/"));
        }

        [Fact]
        public async Task Production_HidesMessagesOfUnexpectedErrorsTheRequestPathAndSwagger()
        {
            await using var app = await ExampleApp.StartAsync("--environment=Production");
            // An unexpected error yields only the generic message and a null currentUri.
            var other = await app.GetJsonAsync("/api/values/error?kind=other");
            Assert.Equal("请求失败，请重试", Message(other));
            Assert.Equal(JsonValueKind.Null, other.GetProperty("currentUri").ValueKind);
            // A business error's own message still passes through in Production.
            Assert.Equal("余额不足", Message(await app.GetJsonAsync("/api/values/error?kind=business")));
            Assert.Equal("请求失败，请重试", Message(await app.GetJsonAsync("/no/endpoint")));
            // Swagger is off in Production, so this path no longer returns an OpenAPI document.
            Assert.DoesNotContain("openapi", await app.Client.GetStringAsync("/swagger/v1/swagger.json"));
        }
    }
}
