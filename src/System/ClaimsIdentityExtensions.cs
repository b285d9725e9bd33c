using System.Security.Claims;

namespace System
{
    public static class ClaimsIdentityExtensions
    {
        /// <summary>
        /// The first claim value of that type, or null.
        /// </summary>
        public static string FindFirstValue(this ClaimsIdentity identity, string claimType) => identity.FindFirst(claimType)?.Value;
    }
}
