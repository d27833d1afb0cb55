/*
 * Builds space-scoped deployment process templates, including a per-process template route.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class DeploymentProcessRoutes : SpaceScopedRoutes
    {
        public DeploymentProcessRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("deploymentprocesses{/id}{?skip,take,ids}");
        public string Get => Route("deploymentprocesses/{id}");
        /// <summary>
        /// channel and releaseId are optional query values appended after the id segment.
        /// </summary>
        public string GetTemplate => Route("deploymentprocesses/{id}/template{?channel,releaseId}");
        public string Index => Route("deploymentprocesses{?skip,take,ids}");
    }
}
