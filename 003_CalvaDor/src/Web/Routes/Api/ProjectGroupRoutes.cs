/*
 * Builds space-scoped project group templates, including a paged list of each group's projects.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ProjectGroupRoutes : SpaceScopedRoutes
    {
        public ProjectGroupRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// The optional {/id} segment lets one template serve both list and single-item requests.
        /// </summary>
        public string Template => Route("projectgroups{/id}{?skip,take,ids,partialName}");
        public string Index => Route("projectgroups{?skip,take,ids,partialName}");

        public string Get => Route("projectgroups/{id}");
        public string Projects => Route("projectgroups/{id}/projects{?skip,take}");
    }
}
