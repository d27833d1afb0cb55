/*
 * Builds the link to one release's app page, with the current space added by the SpaceScopedRoutes
 * base.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class ReleaseRoutes : SpaceScopedRoutes
    {
        public ReleaseRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("releases/{id}");
    }
}
