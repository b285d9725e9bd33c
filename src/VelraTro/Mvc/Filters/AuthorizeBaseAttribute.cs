/*
 * Acts as an MVC authorization filter that checks a request in stages. First come the remote IP
 * and User-Agent allowlists taken from AllowAccessAttribute, then an early exit for anonymous
 * endpoints, then one merged policy evaluated through IPolicyEvaluator, then a check of the
 * account-type claim against the same attributes. A failed allowlist check ends the request at
 * once with an unauthorized ApiResult, while later failures become a challenge or forbid outcome.
 * That outcome turns into a redirect to the cookie login path for non-AJAX requests when cookie
 * configuration exists, or into an ApiResult otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using VelraTro.Model;
using VelraTro.Mvc.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Mvc.Filters
{
    public abstract class AuthorizeBaseAttribute : AuthorizeFilter
    {
        #region Members
        /// <summary>
        /// Message placed in the unauthorized result when the IP or User-Agent allowlist rejects a
        /// request.
        /// </summary>
        private const string _illegal = "非法请求";

        /// <summary>
        /// Merged policy kept on the attribute instance and reused by later requests; it is only
        /// stored when PolicyProvider is null.
        /// </summary>
        private AuthorizationPolicy _effectivePolicy;
        #endregion

        #region Constructors
        public AuthorizeBaseAttribute()
        {
        }

        public AuthorizeBaseAttribute(AuthorizationPolicy policy) : base(policy)
        {
        }

        public AuthorizeBaseAttribute(string policy) : base(policy)
        {
        }

        public AuthorizeBaseAttribute(IEnumerable<IAuthorizeData> authorizeData) : base(authorizeData)
        {
        }

        public AuthorizeBaseAttribute(IAuthorizationPolicyProvider policyProvider, IEnumerable<IAuthorizeData> authorizeData) : base(policyProvider, authorizeData)
        {
        }
        #endregion

        #region Overrides
        /// <summary>
        /// The allowlist check runs before the anonymous check, so even an [AllowAnonymous] action
        /// is refused to callers outside the allowlist. Setting context.Result short-circuits the
        /// action, and leaving it null lets the request through.
        /// </summary>
        public override async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            ApiResult result = null;
            // Attributes are read with inheritance on, and several may apply, e.g. one on the
            // controller and one on the action; their IP and User-Agent lists are unioned, not
            // intersected.
            var allowAccessAttributes = context.GetCustomAttributes<AllowAccessAttribute>(true);
            if (allowAccessAttributes != null && allowAccessAttributes.Count(a => a != null) > 0)
            {
                var success = true;
                var allowIPAddress = new List<IPAddress>();
                var allowUserAgent = new List<ProductInfoHeaderValue>();

                foreach (var allowAccessAttribute in allowAccessAttributes)
                {
                    if (allowAccessAttribute.AllowIPAddress.HasVal())
                        allowIPAddress.AddRange(allowAccessAttribute.AllowIPAddress);
                    
                    if (allowAccessAttribute.AllowUserAgent.HasVal())
                        allowUserAgent.AddRange(allowAccessAttribute.AllowUserAgent);
                }

                // Removing duplicates does not change the outcome, since Contains and Exists below
                // give the same answer either way.
                allowIPAddress = allowIPAddress.Distinct().ToList();
                allowUserAgent = allowUserAgent.Distinct().ToList();

                // 验证IP访问
                if (success && allowIPAddress.HasVal())
                {
                    // An empty IP list means no IP restriction; otherwise a missing remote address
                    // fails just like an unlisted one. IPAddress equality also compares address
                    // family, so an IPv4-mapped IPv6 address does not equal the plain IPv4 entry.
                    var ip = context.HttpContext.Request.RemoteIpAddress();
                    if (ip == null)
                        success = false;
                    else if (!allowIPAddress.Contains(ip))
                        success = false;
                }

                // 验证UA
                if (success && allowUserAgent.HasVal())
                {
                    // Only the first space-separated token of the header is compared, and only its
                    // product name, case-insensitively; versions are ignored. For example
                    // "MyApp/2.1 (iOS)" yields the token "MyApp/2.1", product MyApp, which matches
                    // an allowed entry "MyApp/1.0".
                    var currentUserAgent = context.HttpContext.Request.UserAgent();
                    if (string.IsNullOrWhiteSpace(currentUserAgent))
                    {
                        success = false;
                    }
                    else
                    {
                        if (!ProductInfoHeaderValue.TryParse(currentUserAgent.Trim().Split(' ')[0], out var currentUa) || currentUa?.Product == null)
                            success = false;
                        else if (!allowUserAgent.Exists(ua => ua.Product != null && ua.Product.Name.Equals(currentUa.Product.Name, StringComparison.OrdinalIgnoreCase)))
                            success = false;
                    }
                }

                if (!success)
                {
                    // Outside Production and the Preview environment the request path is added to
                    // the body. Returning here skips the anonymous check and all policy
                    // evaluation.
                    result = ApiResult.UnauthorizedResult(_illegal);
                    if (!context.HttpContext.IsProduction() && !context.HttpContext.IsEnvironment("Preview"))
                        result.CurrentUri = context.HttpContext.Request.Url().AbsolutePath;
                    context.Result = new ObjectResult(result);
                    return;
                }
            }

            // 路由允许匿名访问时跳出
            if (HasAllowAnonymous(context))
            {
                return;
            }

            // A null policy means another AuthorizeFilter was picked as the effective one and does
            // the merged check itself, so this instance lets the request pass.
            var policy = await GetEffectivePolicyAsync(context);
            if (policy == null)
            {
                return;
            }
            
            // GetRequiredService throws if no IPolicyEvaluator is registered. Authentication runs
            // first with the policy's schemes, and its result feeds authorization, which reports
            // success, challenge (no authenticated user) or forbid.
            var evaluator = context.HttpContext.RequestServices.GetRequiredService<IPolicyEvaluator>();
            var authenticateResult = await evaluator.AuthenticateAsync(policy, context.HttpContext);
            var authorizeResult = await evaluator.AuthorizeAsync(policy, authenticateResult, context.HttpContext, context);

            if (authorizeResult.Succeeded)
            {
                var identity = (ClaimsIdentity)authenticateResult?.Principal?.Identity;

                #region Account Status
                var allowStatusAttributes = context.GetCustomAttributes<AllowStatusAccessAttribute>(true);
                List<AccountUseStatus> allowAccountStatus = null;
                if (allowStatusAttributes != null && allowStatusAttributes.Count() > 0)
                {
                    foreach (var allowStatusAttribute in allowStatusAttributes)
                    {
                        if (allowStatusAttribute.Status == null || allowStatusAttribute.Status.Count() == 0)
                            continue;

                        if (allowAccountStatus == null)
                            allowAccountStatus = new List<AccountUseStatus>();
                        allowAccountStatus.AddRange(allowStatusAttribute.Status);
                    }

                    if (allowAccountStatus != null && allowAccountStatus.Count > 0)
                        allowAccountStatus = allowAccountStatus.Distinct().ToList();
                }
                #endregion

                #region Identity Account
                // The account-type restriction applies only after the policy has succeeded, and
                // only when some AllowAccess attribute lists types. Entries with a blank string
                // form are dropped, and duplicates are removed by string form.
                if (allowAccessAttributes != null && allowAccessAttributes.Count(a => a != null) > 0)
                {
                    var allowAccountTypes = new List<IdentityAccountType>();
                    foreach (var allowAccessAttribute in allowAccessAttributes)
                    {
                        if (allowAccessAttribute.AccountTypes == null || allowAccessAttribute.AccountTypes.Count() == 0)
                            continue;

                        allowAccountTypes.AddRange(allowAccessAttribute.AccountTypes.Where(a => a != null && !string.IsNullOrWhiteSpace(a.ToString())));
                    }

                    // 去重
                    allowAccountTypes = allowAccountTypes
                        .Where(a => a != null && !string.IsNullOrWhiteSpace(a.ToString()))
                        .Distinct(a => a.ToString())
                        .ToList();

                    if (allowAccountTypes != null && allowAccountTypes.Count > 0)
                    {
                        // The account-type claim must be present and equal one of the listed
                        // types. Otherwise the success is turned into Forbid, which the branch
                        // below reports like any other denial.
                        var current = identity.FindFirstValue("http://schemas.xmlsoap.org/ws/2009/09/identity/claims/VelraTro/account/type");
                        var success = false;
                        if (!string.IsNullOrWhiteSpace(current))
                        {
                            IdentityAccountType type = new IdentityAccountType(current);
                            if (allowAccountTypes.Contains(type))
                                success = true;
                        }

                        if (!success)
                            authorizeResult = PolicyAuthorizationResult.Forbid();
                    }
                }
                #endregion
            }

            #region Authorize
            // With cookie configuration present and a non-AJAX request, both challenge and forbid
            // redirect to the login path; a successful result sets nothing.
            var option = context.HttpContext.GetConfigObject<CookieAuthenticationConfiguration>();
            if (option != null && option.Cookie != null && !context.HttpContext.Request.IsAjaxRequest())
            {
                if (authorizeResult.Challenged)
                    context.Result = new RedirectResult(option.Cookie.LoginPath);
                else if (authorizeResult.Forbidden)
                    context.Result = new RedirectResult(option.Cookie.LoginPath);
            }
            else
            {
                // Otherwise an ApiResult wrapped in an ObjectResult is sent, with separate
                // messages for challenge and forbid.
                if (authorizeResult.Challenged)
                    result = ApiResult.UnauthorizedResult("未登录，请登录后再使用");
                else if (authorizeResult.Forbidden)
                    result = ApiResult.UnauthorizedResult("您权限不足");

                // Here result is null whenever authorization succeeded, because the allowlist
                // branch that also sets it has already returned.
                if (result != null)
                {
                    if (!context.HttpContext.IsProduction() && !context.HttpContext.IsEnvironment("Preview"))
                        result.CurrentUri = context.HttpContext.Request.Url().AbsolutePath;
                    context.Result = new ObjectResult(result);
                }
            }
            #endregion
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Only the filter the framework picks as effective builds a policy. It starts from its own
        /// Policy, or from one built by its provider and authorize data, and combines every other
        /// AuthorizeFilter's policy into it. For example, two filters requiring roles A and B give
        /// one policy containing both requirements.
        /// </summary>
        private async Task<AuthorizationPolicy> GetEffectivePolicyAsync(AuthorizationFilterContext context)
        {
            if (_effectivePolicy != null)
                return _effectivePolicy;

            // Policy is null when the filter was built from a policy name or authorize data rather
            // than an AuthorizationPolicy.
            var policy = Policy;

            // Combining is always on: only the filter chosen as effective evaluates; it merges
            // the policies of every other AuthorizeFilter in the pipeline into its own.
            if (!context.IsEffectivePolicy<AuthorizeFilter>(this))
                return null;

            // Combine all authorize filters into single effective policy that's only used by this filter.
            AuthorizationPolicyBuilder builder = null;
            foreach (var filter in context.Filters)
            {
                if (filter == this)
                    continue;

                if (filter is AuthorizeFilter authorizeFilter)
                {
                    // A filter made from a policy name or authorize data has no Policy; its
                    // provider builds it from that data, for this filter and the others alike.
                    if (builder == null)
                        builder = new AuthorizationPolicyBuilder(policy ?? await AuthorizationPolicy.CombineAsync(PolicyProvider, AuthorizeData));

                    builder.Combine(authorizeFilter.Policy ?? await AuthorizationPolicy.CombineAsync(authorizeFilter.PolicyProvider, authorizeFilter.AuthorizeData));
                }
            }

            // With no other AuthorizeFilter the builder stays null, and the filter's own Policy,
            // possibly null, is kept.
            policy = builder?.Build() ?? policy;

            // Reached when this filter has no Policy and no other AuthorizeFilter supplied one;
            // the authorize data can then only be resolved through a provider, so its absence is
            // an error.
            if (policy == null)
            {
                if (PolicyProvider == null)
                    throw new InvalidOperationException(
                        string.Format(
                            Resources.AuthorizeFilter_AuthorizationPolicyCannotBeCreated,
                            nameof(AuthorizationPolicy),
                            nameof(IAuthorizationPolicyProvider)));

                policy = await AuthorizationPolicy.CombineAsync(PolicyProvider, AuthorizeData);
            }

            // We can cache the effective policy when there is no custom policy provider
            if (PolicyProvider == null)
                _effectivePolicy = policy;

            return policy;
        }

        /// <summary>
        /// An indexed loop over the filter list, returning true as soon as any anonymous marker is
        /// found; under endpoint routing [AllowAnonymous] is endpoint metadata, so that is read too.
        /// </summary>
        private static bool HasAllowAnonymous(AuthorizationFilterContext context)
        {
            var filters = context.Filters;
            for (var i = 0; i < filters.Count; i++)
                if (filters[i] is IAllowAnonymousFilter)
                    return true;

            return context.HttpContext.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() != null;
        }
        #endregion
    }
}
