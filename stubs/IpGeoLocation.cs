// Stand-in for the VelraTro.IpGeoLocation package and its geolocation service, which are not to be had here:
// the client interface RestrictionAccessMiddleware calls, and a client that answers from a table in this
// machine's configuration instead of a server.
using Microsoft.Extensions.Configuration;

namespace VelraTro.IpGeoLocation
{
    public interface IIpGeoLocationClient
    {
        /// <summary>
        /// One field (such as "country" or "country_code") of the address's location; null when unknown.
        /// </summary>
        Task<string> GetAsync(string ip, string field, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Answers from the "IpGeoLocation" section: a list of entries, each with "ip" and the fields of that address,
    /// for example IpGeoLocation:0:ip=127.0.0.1 and IpGeoLocation:0:country_code=CN.
    /// </summary>
    public class ConfigurationIpGeoLocationClient : IIpGeoLocationClient
    {
        private readonly IConfiguration _configuration;

        public ConfigurationIpGeoLocationClient(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<string> GetAsync(string ip, string field, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = _configuration.GetSection("IpGeoLocation").GetChildren().FirstOrDefault(item => item["ip"] == ip);
            return Task.FromResult(entry?[field]);
        }
    }
}
