/*
 * Base for routes inside the current space: Route passes ~/api, the space id and the template to
 * SpaceScopedRouteBuilder, and NugetRoute does the same with ~ in place of ~/api.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public abstract class SpaceScopedRoutes
    {
        /// <summary>
        /// Resolved on the first route read, not at construction.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;

        protected SpaceScopedRoutes(Lazy<ISpecificSpacePartition> spacePartition)
        {
            this.spacePartition = spacePartition;
        }

        protected virtual string Route(string template)
        {
            return SpaceScopedRouteBuilder.Route(new[] { "~/api", spacePartition.Value.Space.Id, template });
        }

        protected string NugetRoute(string template)
        {
            return SpaceScopedRouteBuilder.Route(new[] { "~", spacePartition.Value.Space.Id, template });
        }
    }
}
