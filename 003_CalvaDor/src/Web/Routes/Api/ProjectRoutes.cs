/*
 * Builds space-scoped project templates: list and lookup, logo, releases, channels and their
 * order, triggers, scheduled triggers and a multi-project pulse route.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ProjectRoutes : SpaceScopedRoutes
    {
        public ProjectRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Template accepts clone, which Index does not; both accept clonedFromProjectId.
        /// </summary>
        public string Template => Route("projects{/id}{?name,skip,ids,clone,take,partialName,clonedFromProjectId}");
        public string Index => Route("projects{?name,skip,take,ids,partialName,clonedFromProjectId}");
        public string Get => Route("projects/{id}");
        public string Logo => Route("projects/{id}/logo{?cb}");
        /// <summary>
        /// {/version} is optional, so this expands either to the paged release list or to the same
        /// path with a version segment appended.
        /// </summary>
        public string GetReleases => Route("projects/{id}/releases{/version}{?skip,take,searchByVersion}");
        public string GetChannels => Route("projects/{id}/channels{?skip,take,partialName}");
        public string GetTriggers => Route("projects/{id}/triggers{?skip,take,partialName,triggerActionType}");
        public string GetScheduledTriggers => Route("projects/{id}/scheduledtriggers{?skip,take,partialName}");
        public string OrderChannels => Route("projects/{id}/channels/order");
        public string Pulse => Route("projects/pulse{?projectIds}");
    }
}
