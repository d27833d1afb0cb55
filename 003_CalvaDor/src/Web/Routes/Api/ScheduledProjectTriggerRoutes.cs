/*
 * Builds space-scoped scheduled project trigger templates for paged listing and single lookup.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ScheduledProjectTriggerRoutes : SpaceScopedRoutes
    {
        public ScheduledProjectTriggerRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Index matches this template without the {/id} segment.
        /// </summary>
        public string Template => Route("scheduledprojecttriggers{/id}{?skip,take,ids}");

        public string Get => Route("scheduledprojecttriggers/{id}");
        public string Index => Route("scheduledprojecttriggers{?skip,take,ids}");
    }
}
