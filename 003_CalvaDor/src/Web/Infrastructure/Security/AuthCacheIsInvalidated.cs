/*
 * After-rule that clears the whole auth cache once an action has produced its response, whatever
 * the response; AuthCache must be set before After runs.
 */
using Nancy;
using Octopus.Core.Authentication;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AuthCacheIsInvalidated : IAfterRule
    {
        public string Description => "";

        public IAuthCache AuthCache { get; set; }

        public void After(Response result, ISpecialRuleContext context)
        {
            AuthCache.InvalidateAll();
        }
    }
}
