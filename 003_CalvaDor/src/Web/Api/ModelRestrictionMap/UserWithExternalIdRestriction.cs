/*
 * Only system runners may act on UserWithExternalId documents; this is the single restriction
 * registered for the type.
 */
using Octopus.Core.Initialization.BuiltIn;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UserWithExternalIdRestriction : DocumentRestrictions<UserWithExternalId>
    {
        public UserWithExternalIdRestriction()
        {
            Add<SystemRunnersOnlyRestriction<UserWithExternalId>>();
        }
    }
}
