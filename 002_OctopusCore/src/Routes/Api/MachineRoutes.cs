/*
 * Builds deployment target (machine) API route templates for filtered listing, single machines,
 * connection status, task history and discovery. It also covers shell and operating system lists
 * and singly scoped variable details.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct MachineRoutes
    {
        readonly RouteBuilder routeBuilder;

        public MachineRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// Only Template accepts thumbprint and deploymentId. The Index query list omits them, so
        /// lookups by those values must go through Template.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("machines{/id}{?skip,take,name,ids,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,targetTags,environmentIds,thumbprint,deploymentId,shellNames,deploymentTargetTypes}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("machines{?skip,take,name,ids,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,targetTags,environmentIds,shellNames,deploymentTargetTypes}");

        public string Get => routeBuilder.RouteForApi("machines/{id}");

        public string GetConnection => routeBuilder.RouteForApi("machines/{id}/connection");

        /// <summary>
        /// The id is required, and skip, take and type optionally narrow the machine's task list.
        /// </summary>
        public string GetTasks => routeBuilder.RouteForApi("machines/{id}/tasks{?skip,take,type}");

        /// <summary>
        /// Discovery has no id. host, port, type and proxyId are optional query variables, emitted
        /// as literal braces through the interpolated string.
        /// </summary>
        public string Discover => routeBuilder.RouteForApi($"machines/discover{{?host,port,type,proxyId}}");

        public string Shells => routeBuilder.RouteForApi("machines/operatingsystem/shells/all");

        public string OperatingSystems => routeBuilder.RouteForApi("machines/operatingsystem/names/all");

        public string GetSinglyScopedVariableDetails => routeBuilder.RouteForApi("machines/{id}/singlyScopedVariableDetails");
    }
}
