/*
 * Gives the team membership API routes: a filtered index and a team preview endpoint.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TeamMembershipRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TeamMembershipRoutes()
        {
            routeBuilder = default;
        }

        public string Index => routeBuilder.RouteForApi("teammembership{?userId,spaces,includeSystem}");
        /// <summary>
        /// PreviewTeam has no variables and expands to a fixed path.
        /// </summary>
        public string PreviewTeam => routeBuilder.RouteForApi("teammembership/previewteam");
    }
}
