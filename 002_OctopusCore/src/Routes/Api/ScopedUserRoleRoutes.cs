/*
 * Holds the API URI templates for scoped user roles, each rebuilt by RouteForApi on every property
 * read.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ScopedUserRoleRoutes
    {
        readonly RouteBuilder routeBuilder;

        public ScopedUserRoleRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// The optional {/id} segment lets one template serve both list and single-item URLs.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("scopeduserroles{/id}{?skip,take,ids,partialName,spaces,includeSystem}");
        public string Index => routeBuilder.RouteForApi("scopeduserroles{?skip,take,ids,partialName,spaces,includeSystem}");
        public string Get => routeBuilder.RouteForApi("scopeduserroles/{id}");
    }
}
