/*
 * After-rule that, once the response exists, invalidates the cached authentication data for the
 * calling principal, so the next request rebuilds it. Its description is empty.
 */
using Nancy;
using Octopus.Core.Authentication;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class PrincipalCacheIsInvalidatedForTheUser : IAfterRule
    {
        public string Description => "";

        public IAuthCache PrincipalCache { get; set; }

        public void After(Response result, ISpecialRuleContext context)
        {
            PrincipalCache.InvalidateFor(context.Principal);
        }
    }
}
