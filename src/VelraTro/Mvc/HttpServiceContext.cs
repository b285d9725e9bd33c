/*
 * Exposes the current HTTP request to code written against ServiceContextBase: authentication
 * state, headers, referer, batch number and parameter lookup, plus the sign-in, challenge and
 * token operations of the registered IAuthenticationService. The HttpContext is captured once in
 * the constructor from IHttpContextAccessor, so an instance reflects the request that was current
 * when it was built. GetToken builds a bearer ticket for a given identity. It stamps issue and
 * expiry times from the configured lifetime and serializes the ticket through the base class's
 * SecurityToken into a token response.
 */
namespace VelraTro.Mvc
{
    using VelraTro.Common;
    using VelraTro.Model;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json;
    using System;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using System.Threading.Tasks;

    public class HttpServiceContext : ServiceContextBase
    {
        #region Private Fields

        private ClaimsIdentity _identity;
        private readonly HttpContext _context;
        private readonly HttpRequest _request;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// If IHttpContextAccessor is not registered or no request is active, both fields stay
        /// null. The members that use ?. or explicit checks then return null, false or Guid.Empty.
        /// </summary>
        public HttpServiceContext(IServiceProvider provider) : base(provider)
        {
            var httpContextAccessor = provider.GetService<IHttpContextAccessor>();
            _context = httpContextAccessor?.HttpContext;
            _request = _context?.Request;
        }

        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Each link of the chain is checked, so an anonymous or missing request reads as false
        /// instead of throwing.
        /// </summary>
        public override bool IsAuthenticated => _context != null && _context.User != null && _context.User.Identity != null && _context.User.Identity.IsAuthenticated;

        public override Guid RequestBatchNo => _request == null ? Guid.Empty : _request.RequestBatchNo();

        public override AuthenticationHeaderValue Authentication => _context.GetAuthentication();

        public override IHeaderDictionary RequestHeaders => _context?.Request?.Headers;

        public override Uri Referer => _context?.Request?.Referer();

        #endregion Public Properties

        #region Public Methods

        public override T GetParameterValue<T>(string key, ParameterType type = ParameterType.All)
        {
            return _context.GetParameterValue<T>(key, type);
        }

        #endregion Public Methods

        #region Authentication And Authorization

        /// <summary>
        /// Each authentication call resolves IAuthenticationService anew and passes the captured
        /// context, so it acts on the request this instance was built for.
        /// </summary>
        public override Task<AuthenticateResult> AuthenticateAsync(string scheme) => Service.GetRequiredService<IAuthenticationService>().AuthenticateAsync(_context, scheme);

        public override Task ChallengeAsync(string scheme, AuthenticationProperties properties) => Service.GetRequiredService<IAuthenticationService>().ChallengeAsync(_context, scheme, properties);

        public override Task ForbidAsync(string scheme, AuthenticationProperties properties) => Service.GetRequiredService<IAuthenticationService>().ForbidAsync(_context, scheme, properties);

        public override Task SignInAsync(string scheme, ClaimsPrincipal principal, AuthenticationProperties properties) => Service.GetRequiredService<IAuthenticationService>().SignInAsync(_context, scheme, principal, properties);

        public override Task SignOutAsync(string scheme, AuthenticationProperties properties) => Service.GetRequiredService<IAuthenticationService>().SignOutAsync(_context, scheme, properties);

        public override Task<string> GetTokenAsync(string scheme, string tokenName) => Service.GetRequiredService<IAuthenticationService>().GetTokenAsync(_context, scheme, tokenName);

        public override Task<string> GetTokenAsync(string tokenName) => Service.GetRequiredService<IAuthenticationService>().GetTokenAsync(_context, tokenName);

        /// <summary>
        /// Returns default when the serialized token is null or whitespace, so callers must check
        /// the result. With the 14-day default lifetime, ExpiresIn is 14 × 86,400 = 1,209,600
        /// seconds.
        /// </summary>
        public override TTokenResponse GetToken<TTokenResponse>(ClaimsIdentity identity, AuthenticationProperties properties, Func<string, string> refreshTokenFunction = null)
        {
            TTokenResponse result = default;
            var now = new SystemClock().UtcNow;
            var lifetime = AccessTokenExpireTimeSpan;
            var expires = now.Add(lifetime);

            AuthenticationTicket ticket;
            // Supplied properties go onto the ticket. Without them the ticket gets a fresh
            // AuthenticationProperties. In both cases the issue and expiry times are set just
            // below.
            if (properties != null)
            {
                ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), properties, BearerAuthenticationScheme);
            }
            else
            {
                ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), BearerAuthenticationScheme);
            }

            // These assignments replace any issue or expiry time the ticket's properties already
            // held, so the lifetime always comes from AccessTokenExpireTimeSpan.
            ticket.Properties.IssuedUtc = now;
            ticket.Properties.ExpiresUtc = expires;

            var token = SecurityToken.WriteToken(ticket);
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Issued and Expires take the DateTime part of offsets built from UtcNow, so they
                // hold UTC clock times. A refresh token is produced only when a function is
                // supplied; the function receives the identity's user id.
                result = new TTokenResponse
                {
                    AccessToken = token,
                    TokenType = BearerAuthenticationScheme,
                    ExpiresIn = (long)lifetime.TotalSeconds,
                    Issued = now.DateTime,
                    Expires = expires.DateTime,
                    RefreshToken = refreshTokenFunction?.Invoke(identity.GetUserId())
                };
            }

            return result;
        }

        #endregion Authentication And Authorization

        #region CLaims User Model

        /// <summary>
        /// Reads the request identity lazily and caches it on the first read made while
        /// authenticated. Before that, it returns null.
        /// </summary>
        ClaimsIdentity Identity
        {
            get
            {
                if (IsAuthenticated && _identity == null)
                {
                    _identity = (ClaimsIdentity)_context.User.Identity;
                }
                return _identity;
            }
        }

        /// <summary>
        /// 访问令牌过期时间。默认14天。
        /// </summary>
        static TimeSpan AccessTokenExpireTimeSpan { get; set; } = ConfigHelper.GetConfigTimeSpan("accessTokenExpireTimeSpan", TimeSpan.FromDays(14));

        /// <summary>
        /// Bearer
        /// </summary>
        static string BearerAuthenticationScheme { get; set; } = "Bearer";

        #endregion CLaims User Model
    }
}
