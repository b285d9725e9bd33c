/*
 * Concrete, public form of AuthorizeBaseAttribute: each constructor passes its arguments unchanged
 * to the matching base constructor, so all allowlist, policy-merging and account-type behaviour
 * comes from the base class.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;

namespace VelraTro.Mvc.Filters
{    
    public class ApiAuthorizeAttribute : AuthorizeBaseAttribute
    {
        public ApiAuthorizeAttribute()
        {
        }

        public ApiAuthorizeAttribute(AuthorizationPolicy policy) : base(policy)
        {
        }

        public ApiAuthorizeAttribute(string policy) : base(policy)
        {
        }

        public ApiAuthorizeAttribute(IEnumerable<IAuthorizeData> authorizeData) : base(authorizeData)
        {
        }

        public ApiAuthorizeAttribute(IAuthorizationPolicyProvider policyProvider, IEnumerable<IAuthorizeData> authorizeData) : base(policyProvider, authorizeData)
        {
        }
    }
}
