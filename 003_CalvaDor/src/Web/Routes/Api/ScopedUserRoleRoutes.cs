/*
 * Builds scoped user role templates through MixedScopeRoutes; the list filters include spaces and
 * includeSystem.
 */
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ScopedUserRoleRoutes : MixedScopeRoutes
    {
        public string Template => Route("scopeduserroles{/id}{?skip,take,ids,partialName,spaces,includeSystem}");
        public string Index => Route("scopeduserroles{?skip,take,ids,partialName,spaces,includeSystem}");

        public string Get => Route("scopeduserroles/{id}");
    }
}
