/*
 * Supplies the route for a user's teams, filtered by optional spaces and includeSystem query
 * values.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UserTeamRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UserTeamRoutes()
        {
            routeBuilder = default;
        }

        public string Index => routeBuilder.RouteForApi("users/{id}/teams{?spaces,includeSystem}");
    }
}
