/*
 * An after-rule that empties the injected principal cache once the action's response is available;
 * its description is blank.
 */
using Nancy;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class PrincipalCacheIsInvalidated : IAfterRule
    {
        public string Description => "";
        public IPrincipalCache PrincipalCache { get; set; }
        public void After(Response result, ISpecialRuleContext context)
        {
            PrincipalCache.InvalidateAll();
        }
    }
}
