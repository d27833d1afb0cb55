/*
 * Builds space-scoped machine templates for listing, single lookups, connection, task history and
 * discovery by host and port.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class MachineRoutes : SpaceScopedRoutes
    {
        public MachineRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Template accepts thumbprint and deploymentId, which Index lacks; the remaining query
        /// values match.
        /// </summary>
        public string Template => Route("machines{/id}{?skip,take,name,ids,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,environmentIds,thumbprint,deploymentId}");
        public string Index => Route("machines{?skip,take,name,ids,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,environmentIds}");
        public string Get => Route("machines/{id}");
        public string GetConnection => Route("machines/{id}/connection");
        public string GetTasks => Route("machines/{id}/tasks{?skip,take}");
        /// <summary>
        /// Discover has no id segment; host, port, type and proxyId are all query values.
        /// </summary>
        public string Discover => Route("machines/discover{?host,port,type,proxyId}");
    }
}
