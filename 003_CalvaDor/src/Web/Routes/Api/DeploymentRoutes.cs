/*
 * Builds space-scoped deployment templates for listing with project, environment, tenant, channel
 * and task-state filters, and for single lookups.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class DeploymentRoutes : SpaceScopedRoutes
    {
        public DeploymentRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Same query list as Index plus the optional {/id} segment.
        /// </summary>
        public string Template => Route("deployments{/id}{?skip,take,ids,projects,environments,tenants,channels,taskState,partialName}");
        public string Index => Route("deployments{?skip,take,ids,projects,environments,tenants,channels,taskState,partialName}");

        public string Get => Route("deployments/{id}");
    }
}
