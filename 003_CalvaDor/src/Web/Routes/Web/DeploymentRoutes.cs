/*
 * Builds the link to one deployment's app page, prefixed with the current space through the
 * SpaceScopedRoutes base.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class DeploymentRoutes : SpaceScopedRoutes
    {
        public DeploymentRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("deployments/{id}");
    }
}
