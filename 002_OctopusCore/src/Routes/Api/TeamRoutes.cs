/*
 * Holds the team API templates for listing, fetching one team and reading a team's scoped user
 * roles.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TeamRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TeamRoutes()
        {
            routeBuilder = default;
        }

        public string Template => routeBuilder.RouteForApi("teams{/id}{?skip,take,ids,partialName,spaces,includeSystem}");
        public string Index => routeBuilder.RouteForApi("teams{?skip,take,ids,partialName,spaces,includeSystem}");
        public string Get => routeBuilder.RouteForApi("teams/{id}");
        /// <summary>
        /// Nests a team's scoped user roles under teams/{id}, with only skip and take as query
        /// values.
        /// </summary>
        public string GetScopedUserRoles => routeBuilder.RouteForApi("teams/{id}/scopeduserroles{?skip,take}");
    }
}
