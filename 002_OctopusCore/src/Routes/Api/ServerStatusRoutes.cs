/*
 * Collects the server status API routes, a mix of plain paths and a few templates with variables.
 * Every property is expression-bodied, so each read passes its relative template to RouteForApi
 * again instead of caching a string.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ServerStatusRoutes
    {
        readonly RouteBuilder routeBuilder;

        public ServerStatusRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Index => routeBuilder.RouteForApi("serverstatus");
        public string Health => routeBuilder.RouteForApi("serverstatus/health");
        /// <summary>
        /// RecentLogs is the only route here with a query expansion; skip, take and includeDetail
        /// reach the query string only when a value is supplied.
        /// </summary>
        public string RecentLogs => routeBuilder.RouteForApi("serverstatus/logs{?skip,take,includeDetail}");
        public string Activities => routeBuilder.RouteForApi("serverstatus/activities");
        public string RawActivities => routeBuilder.RouteForApi("serverstatus/activities/raw");
        /// <summary>
        /// {id} is a plain path expansion, so left unset it expands to nothing and the URL ends at
        /// raw/.
        /// </summary>
        public string RawActivity => routeBuilder.RouteForApi("serverstatus/activities/raw/{id}");
        public string SystemInfo => routeBuilder.RouteForApi("serverstatus/system-info");
        public string SystemReport => routeBuilder.RouteForApi("serverstatus/system-report");
        public string GcCollect => routeBuilder.RouteForApi("serverstatus/gc-collect");
        public string Timezones => routeBuilder.RouteForApi("serverstatus/timezones");
        public string DocumentCounts => routeBuilder.RouteForApi("serverstatus/counts");
        public string HostedInternal => routeBuilder.RouteForApi("serverstatus/hosted/internal");
        public string HostedExternal => routeBuilder.RouteForApi("serverstatus/hosted/external");
        public string Redis => routeBuilder.RouteForApi("serverstatus/redis");
    }
}
