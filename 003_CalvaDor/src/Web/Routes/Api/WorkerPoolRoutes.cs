/*
 * Worker pool routes inside the current space, with paged list, summary, per-pool workers and sort
 * order templates.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class WorkerPoolRoutes : SpaceScopedRoutes
    {
        public WorkerPoolRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }
        
        public string Template => Route("workerpools{/id}{?name,skip,ids,take,partialName}");
        public string Index => Route("workerpools{?skip,ids,take,partialName}");

        /// <summary>
        /// Summary takes no skip or take, unlike Index, and adds machine and pool filters.
        /// </summary>
        public string Summary => Route("workerpools/summary{?ids,partialName,machinePartialName,isDisabled,healthStatuses,commStyles,hideEmptyWorkerPools}");

        public string Get => Route("workerpools/{id}");

        /// <summary>
        /// The per-pool list uses a workers segment under the pool id.
        /// </summary>
        public string GetMachines => Route("workerpools/{id}/workers{?skip,take,partialName,isDisabled,healthStatuses,commStyles}");

        public string SortOrder => Route("workerpools/sortorder");
    }
}
