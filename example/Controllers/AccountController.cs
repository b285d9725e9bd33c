/*
 * Issues bearer tokens and cookie sign-ins for a user id and account type, and shows what a
 * signed-in request exposes through ServiceContextBase. Token and SignIn build the same two-claim
 * identity through CreateIdentity and differ only in the scheme they use. Me, Admin and Local are
 * guarded by the global authorization filter and by AllowAccess.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using VelraTro.Common;
using VelraTro.Model;
using VelraTro.Mvc.Filters;

namespace Example.Controllers
{
    /// <summary>
    /// Sign-in by bearer token or cookie, and actions that need a signed-in caller.
    /// </summary>
    [Route("api/account")]
    public class AccountController : ControllerBase
    {
        /// <summary>
        /// Claim type under which every identity built by CreateIdentity stores the account type.
        /// </summary>
        public const string AccountTypeClaim = "http://schemas.xmlsoap.org/ws/2009/09/identity/claims/VelraTro/account/type";

        private readonly ServiceContextBase _context;

        public AccountController(ServiceContextBase context)
        {
            _context = context;
        }

        [AllowAnonymous]
        [HttpPost("token")]
        public TokenResponse Token(string userId, string accountType) => _context.GetToken<TokenResponse>(CreateIdentity(userId, accountType, "Bearer"), null);

        [AllowAnonymous]
        [HttpPost("signin")]
        public async Task<bool> SignIn(string userId, string accountType)
        {
            var identity = CreateIdentity(userId, accountType, CookieAuthenticationDefaults.AuthenticationScheme);
            // The cookie scheme exists only when AddWebApi found a Cookie section in the
            // configuration.
            await _context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity), null);
            return true;
        }

        [HttpGet("me")]
        public object Me() => new
        {
            _context.IsAuthenticated,
            _context.RequestBatchNo,
            UserId = ((ClaimsIdentity)User.Identity).GetUserId(),
            Scheme = _context.Authentication?.Scheme,
            Referer = _context.Referer?.ToString(),
            Page = _context.GetParameterValue<int>("page")
        };

        [HttpGet("admin")]
        [AllowAccess(accountTypes: "admin")]
        public string Admin() => "管理员可见";

        [AllowAnonymous]
        [HttpGet("local")]
        [AllowAccess(ipAddresses: "127.0.0.1", userAgents: "curl")]
        public string Local() => "本机 curl 可见";

        /// <summary>
        /// Claim refuses a null value, so a missing userId or accountType becomes an empty string.
        /// </summary>
        private static ClaimsIdentity CreateIdentity(string userId, string accountType, string authenticationType) => new(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, userId ?? string.Empty),
            new Claim(AccountTypeClaim, accountType ?? string.Empty)
        }, authenticationType);
    }
}
