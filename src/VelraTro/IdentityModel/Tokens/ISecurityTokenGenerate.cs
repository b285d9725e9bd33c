using Microsoft.AspNetCore.Authentication;

namespace VelraTro.IdentityModel.Tokens
{
    /// <summary>
    /// Writes the text of a bearer token.
    /// </summary>
    public interface ISecurityTokenGenerate
    {
        /// <summary>
        /// The token text; blank when no token could be written.
        /// </summary>
        string WriteToken(AuthenticationTicket ticket);
    }
}
