/*
 * Abstract view of the current call that controllers and services take from the container;
 * AddWebApi registers HttpServiceContext for it once per request. It exposes caller state and
 * request data, authentication operations for any scheme, and token issuing. It keeps only the
 * provider it was built with.
 */
using System;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using VelraTro.IdentityModel.Tokens;
using VelraTro.Model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Common
{
    /// <summary>
    /// What a service sees of the current call: the caller, the request and sign-in.
    /// </summary>
    public abstract class ServiceContextBase
    {
        protected ServiceContextBase(IServiceProvider provider)
        {
            Service = provider;
        }

        public IServiceProvider Service { get; }

        /// <summary>
        /// The registered token writer.
        /// </summary>
        protected ISecurityTokenGenerate SecurityToken => Service.GetRequiredService<ISecurityTokenGenerate>();

        public abstract bool IsAuthenticated { get; }

        public abstract Guid RequestBatchNo { get; }

        public abstract AuthenticationHeaderValue Authentication { get; }

        public abstract IHeaderDictionary RequestHeaders { get; }

        public abstract Uri Referer { get; }

        /// <summary>
        /// Searches ParameterType.All by default; the account example reads ?page=3 as the int 3.
        /// </summary>
        public abstract T GetParameterValue<T>(string key, ParameterType type = ParameterType.All);

        public abstract Task<AuthenticateResult> AuthenticateAsync(string scheme);

        public abstract Task ChallengeAsync(string scheme, AuthenticationProperties properties);

        public abstract Task ForbidAsync(string scheme, AuthenticationProperties properties);

        public abstract Task SignInAsync(string scheme, ClaimsPrincipal principal, AuthenticationProperties properties);

        public abstract Task SignOutAsync(string scheme, AuthenticationProperties properties);

        public abstract Task<string> GetTokenAsync(string scheme, string tokenName);

        public abstract Task<string> GetTokenAsync(string tokenName);

        /// <summary>
        /// TTokenResponse needs a parameterless constructor; AccountController.Token passes null
        /// properties and no refresh function.
        /// </summary>
        public abstract TTokenResponse GetToken<TTokenResponse>(ClaimsIdentity identity, AuthenticationProperties properties, Func<string, string> refreshTokenFunction = null)
            where TTokenResponse : TokenResponse, new();
    }
}
