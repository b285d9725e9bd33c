// Stand-in for the VelraTro.CAP package and its message bus, which are not to be had here: the publisher
// interface DiagnosticDataAttribute calls, and a publisher that hands each message to the log.
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VelraTro.CAP
{
    public interface ICapPublisher
    {
        Task PublishAsync<T>(string name, T contentObj, string callbackName = null, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Logs each published message: its name and its content as JSON.
    /// </summary>
    public class LoggingCapPublisher : ICapPublisher
    {
        private static readonly JsonSerializerOptions Options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly ILogger<LoggingCapPublisher> _logger;

        public LoggingCapPublisher(ILogger<LoggingCapPublisher> logger)
        {
            _logger = logger;
        }

        public Task PublishAsync<T>(string name, T contentObj, string callbackName = null, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.LogInformation("Published {name}: {content}", name, JsonSerializer.Serialize(contentObj, Options));
            return Task.CompletedTask;
        }
    }
}
