/*
 * Builds space-scoped project trigger templates for paged listing by ids and lookup of one
 * trigger.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ProjectTriggerRoutes : SpaceScopedRoutes
    {
        public ProjectTriggerRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Same as Index plus the optional {/id} segment.
        /// </summary>
        public string Template => Route("projecttriggers{/id}{?skip,take,ids}");

        public string Get => Route("projecttriggers/{id}");
        public string Index => Route("projecttriggers{?skip,take,ids}");
    }
}
