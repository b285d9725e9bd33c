using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.Extensions.Options;

namespace VelraTro.IdentityModel.Tokens
{
    /// <summary>
    /// Writes the ticket in the data-protected format that the bearer token scheme of the same name reads back.
    /// </summary>
    internal class SecurityTokenGenerate : ISecurityTokenGenerate
    {
        private readonly IOptionsMonitor<BearerTokenOptions> _options;

        public SecurityTokenGenerate(IOptionsMonitor<BearerTokenOptions> options)
        {
            _options = options;
        }

        public string WriteToken(AuthenticationTicket ticket) => _options.Get(ticket.AuthenticationScheme).BearerTokenProtector.Protect(ticket);
    }
}
