using System.Security.Claims;

namespace VelraTro.Common
{
    public static class IdentityExtensions
    {
        /// <summary>
        /// The NameIdentifier claim's value, or null.
        /// </summary>
        public static string GetUserId(this ClaimsIdentity identity) => identity.FindFirstValue(ClaimTypes.NameIdentifier);
    }
}
