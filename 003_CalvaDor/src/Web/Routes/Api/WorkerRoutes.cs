/*
 * Worker routes inside the current space, covering listing, single workers, their connection and
 * discovery.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class WorkerRoutes : SpaceScopedRoutes
    {
        public WorkerRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition) {}

        /// <summary>
        /// Template accepts a thumbprint filter that Index lacks.
        /// </summary>
        public string Template
            => Route("workers{/id}{?skip,take,name,ids,partialName,isDisabled,healthStatuses,commStyles,workerpoolIds,thumbprint}");

        public string Index
            =>
            Route("workers{?skip,take,name,ids,partialName,isDisabled,healthStatuses,commStyles,workerpoolIds}");

        public string Get => Route("workers/{id}");

        public string GetConnection => Route("workers/{id}/connection");

        /// <summary>
        /// Discover takes host, port, type and proxyId as optional query variables.
        /// </summary>
        public string Discover => Route("workers/discover{?host,port,type,proxyId}");
    }
}
