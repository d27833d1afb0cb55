/*
 * Team route templates resolved through MixedScopeRoutes.Route, with spaces and includeSystem
 * filters on the list routes and paged scoped user roles per team.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class TeamRoutes : MixedScopeRoutes
    {
        public string Template => Route("teams{/id}{?skip,take,ids,partialName,spaces,includeSystem}");

        public string Index => Route("teams{?skip,take,ids,partialName,spaces,includeSystem}");

        public string Get => Route("teams/{id}");

        public string GetScopedUserRoles => Route("teams/{id}/scopeduserroles{?skip,take}");
    }
}
