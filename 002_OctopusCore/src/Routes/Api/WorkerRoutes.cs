/*
 * Holds the worker API routes for listing, fetching, connection status, discovery, and the shell
 * and operating system name lists.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct WorkerRoutes
    {
        readonly RouteBuilder routeBuilder;

        public WorkerRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Template accepts thumbprint, which Index does not, so the two query lists differ beyond
        /// the optional {/id} segment.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("workers{/id}{?skip,take,name,ids,partialName,isDisabled,healthStatuses,commStyles,workerPoolIds,thumbprint,shellNames}");
        public string Index => routeBuilder.RouteForApi("workers{?skip,take,name,ids,partialName,isDisabled,healthStatuses,commStyles,workerPoolIds,shellNames}");
        public string Get => routeBuilder.RouteForApi("workers/{id}");
        public string GetConnection => routeBuilder.RouteForApi("workers/{id}/connection");
        /// <summary>
        /// host, port, type and proxyId are optional query values.
        /// </summary>
        public string Discover => routeBuilder.RouteForApi("workers/discover{?host,port,type,proxyId}");
        public string Shells => routeBuilder.RouteForApi("workers/operatingsystem/shells/all");
        public string OperatingSystems => routeBuilder.RouteForApi("workers/operatingsystem/names/all");
    }
}
