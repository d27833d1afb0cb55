/*
 * Holds the worker pool API routes for listing, a summary, single pools, their workers, sort
 * order, supported pool types and dynamic worker types. Each property rebuilds its string through
 * RouteForApi on every read.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct WorkerPoolRoutes
    {
        readonly RouteBuilder routeBuilder;

        public WorkerPoolRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("workerpools{/id}{?skip,ids,take,partialName}");
        public string Index => routeBuilder.RouteForApi("workerpools{?skip,ids,take,partialName}");
        /// <summary>
        /// Summary uses its own filter set, which includes machine-level filters such as
        /// machinePartialName and hideEmptyWorkerPools and has no skip or take.
        /// </summary>
        public string Summary => routeBuilder.RouteForApi("workerpools/summary{?ids,partialName,machinePartialName,isDisabled,healthStatuses,commStyles,hideEmptyWorkerPools,shellNames}");
        public string Get => routeBuilder.RouteForApi("workerpools/{id}");
        /// <summary>
        /// Lists the workers in pool {id}, with paging and machine filters in the query.
        /// </summary>
        public string GetMachines => routeBuilder.RouteForApi("workerpools/{id}/workers{?skip,take,partialName,isDisabled,healthStatuses,commStyles,shellNames}");
        public string SortOrder => routeBuilder.RouteForApi("workerpools/sortorder");
        public string SupportedPoolTypes => routeBuilder.RouteForApi("workerpools/supportedtypes");
        public string DynamicWorkerTypes => routeBuilder.RouteForApi("workerpools/dynamicworkertypes");
    }
}
