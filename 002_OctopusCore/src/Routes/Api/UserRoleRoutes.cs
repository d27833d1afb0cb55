/*
 * Holds the user role API templates for listing, fetching one, or either through Template.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserRoleRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserRoleRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// The {/id} segment is optional, so with no id this expands to the same path as Index.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("userroles{/id}{?skip,take,ids,partialName}");
        public string Index => routeBuilder.RouteForApi("userroles{?skip,take,ids,partialName}");
        public string Get => routeBuilder.RouteForApi("userroles/{id}");
    }
}
