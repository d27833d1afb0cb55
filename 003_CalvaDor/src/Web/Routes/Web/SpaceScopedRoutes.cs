/*
 * Prefixes the app links of derived groups with the current space id.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public abstract class SpaceScopedRoutes
    {
        readonly Lazy<ISpecificSpacePartition> spacePartition;

        protected SpaceScopedRoutes(Lazy<ISpecificSpacePartition> spacePartition)
        {
            this.spacePartition = spacePartition;
        }

        /// <summary>
        /// The Lazy resolves the partition on first use, so building a route object does not yet
        /// need a space.
        /// </summary>
        protected string Route(string template) => SpaceScopedRouteBuilder.Route("~/app#", spacePartition.Value.Space.Id, template);
    }
}
