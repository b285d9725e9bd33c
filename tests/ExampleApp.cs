/*
 * Hosts the real example app in-process for the tests and gives them an HttpClient, the captured
 * log and per-request results. The constructor builds the host with extra services. StartAsync
 * starts Kestrel and only then learns the port for the client, and DisposeAsync stops the host and
 * clears InternalApp.RootServices. Probe writes into Seen after each request finishes and
 * SeenAsync waits on it, so tests read logs only once a request has fully left the pipeline.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelraTro.Common;
using VelraTro.DataAccess;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelraTro.Tests
{
    /// <summary>
    /// The example app as its Program builds it, on Kestrel at 127.0.0.1 with a free port, with the tests'
    /// controllers added, its log captured, and a probe that records what each request left behind.
    /// </summary>
    public sealed class ExampleApp : IAsyncDisposable
    {
        private readonly IHost _host;
        /// <summary>
        /// Filled by every CaptureLogger from any thread, hence a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _logs = new();

        /// <summary>
        /// Per request path and query, after the whole pipeline: the request's IDataAccessContext.Exception and the
        /// reply read back through HttpContext.Result.
        /// </summary>
        public ConcurrentDictionary<string, (Exception Exception, object Result)> Seen { get; } = new();

        public HttpClient Client { get; private set; }

        public IServiceProvider Services => _host.Services;

        private ExampleApp(string[] args)
        {
            // Resolves the example folder relative to the test output folder.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example"));
            // Port 0 lets Kestrel pick a free port; the caller's args come after the defaults, so
            // a repeated key overrides them.
            _host = Program.CreateHostBuilder(new[] { "--urls=http://127.0.0.1:0", "--contentRoot=" + root, "--environment=Development" }.Concat(args).ToArray())
                .ConfigureLogging(logging => logging.AddProvider(new CaptureProvider(_logs)))
                .ConfigureServices(services =>
                {
                    // Adds controllers from the test assembly to the app's application parts.
                    services.AddMvcCore().AddApplicationPart(typeof(ExampleApp).Assembly);
                    // Startup filters run before the app's own pipeline setup, so Probe's
                    // middleware wraps everything else.
                    services.AddTransient<IStartupFilter>(_ => new Probe(Seen));
                })
                .Build();
        }

        public static async Task<ExampleApp> StartAsync(params string[] args)
        {
            var app = new ExampleApp(args);
            await app._host.StartAsync();
            // Read after StartAsync, because the real port is known only once Kestrel has bound.
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            // Redirects and cookies are off, so each test sees the raw reply and sends only the
            // Cookie header it sets itself.
            app.Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(address) };
            return app;
        }

        public async Task<JsonElement> GetJsonAsync(string url, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var (name, value) in headers)
                request.Headers.TryAddWithoutValidation(name, value);
            return await ReadJsonAsync(await Client.SendAsync(request));
        }

        public async Task<JsonElement> PostJsonAsync(string url, string json = "") =>
            await ReadJsonAsync(await Client.PostAsync(url, new StringContent(json, System.Text.Encoding.UTF8, "application/json")));

        public static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
        {
            // Replies, failures included, come back as 200 envelopes, so any other status fails
            // the test here.
            Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// Waits until the request to the path has left the pipeline, so that all it logged is in Logs.
        /// </summary>
        public async Task<(Exception Exception, object Result)> SeenAsync(string pathAndQuery)
        {
            // Waits up to 100 times 50 ms, about 5 seconds, because the reply can reach the client
            // before Probe records; a request still unseen after that throws KeyNotFoundException
            // at the indexer.
            for (var i = 0; i < 100 && !Seen.ContainsKey(pathAndQuery); i++)
                await Task.Delay(50);
            return Seen[pathAndQuery];
        }

        /// <summary>
        /// Returns a snapshot, so later log lines don't change a list a test is checking.
        /// </summary>
        public IReadOnlyList<string> Logs => _logs.ToList();

        public async ValueTask DisposeAsync()
        {
            Client?.Dispose();
            await _host.StopAsync();
            _host.Dispose();
            // Cleared so the next app in the same process starts without the stopped host's
            // services.
            InternalApp.RootServices = null;
        }

        private sealed class Probe : IStartupFilter
        {
            private readonly ConcurrentDictionary<string, (Exception, object)> _seen;

            public Probe(ConcurrentDictionary<string, (Exception, object)> seen) => _seen = seen;

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.Use(async (context, nextMiddleware) =>
                {
                    // Recorded after the rest of the pipeline returns and keyed by path plus
                    // query, so tests use distinct queries to tell repeated calls apart.
                    await nextMiddleware();
                    _seen[context.Request.Path + context.Request.QueryString] = (context.RequestServices.GetService<IDataAccessContext>()?.Exception, context.Result<object>());
                });
                next(app);
                // Requests that no endpoint takes end here, outside MVC.
                app.Run(_ => throw new InvalidOperationException("MVC 之外的异常"));
            };
        }

        private sealed class CaptureProvider : ILoggerProvider
        {
            private readonly ConcurrentQueue<string> _logs;

            public CaptureProvider(ConcurrentQueue<string> logs) => _logs = logs;

            public ILogger CreateLogger(string categoryName) => new CaptureLogger(categoryName, _logs);

            public void Dispose()
            {
            }
        }

        private sealed class CaptureLogger : ILogger
        {
            private readonly string _category;
            private readonly ConcurrentQueue<string> _logs;

            public CaptureLogger(string category, ConcurrentQueue<string> logs)
            {
                _category = category;
                _logs = logs;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            /// <summary>
            /// Every level is kept, so tests can find information lines such as the interceptor's
            /// timing.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
                _logs.Enqueue($"{logLevel} {_category}: {formatter(state, exception)} {exception?.Message}");
        }
    }
}
