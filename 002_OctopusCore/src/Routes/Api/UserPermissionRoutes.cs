/*
 * Holds the API routes for a user's permissions, their configuration and an export.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserPermissionRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserPermissionRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// All three routes share the spaces and includeSystem query values and need the user's
        /// {id} filled.
        /// </summary>
        public string Index => routeBuilder.RouteForApi("users/{id}/permissions{?spaces,includeSystem}");
        public string Configuration => routeBuilder.RouteForApi("users/{id}/permissions/configuration{?spaces,includeSystem}");
        public string Export => routeBuilder.RouteForApi("users/{id}/permissions/export{?spaces,includeSystem}");
    }
}
