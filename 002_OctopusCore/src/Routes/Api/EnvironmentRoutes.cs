/*
 * Builds environment API route templates for listing, summaries, single-item access, metadata, the
 * machines in an environment, sort ordering and singly scoped variable details.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct EnvironmentRoutes
    {
        readonly RouteBuilder routeBuilder;

        public EnvironmentRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// Unlike Index, this template also accepts name, so a lookup by name uses Template.
        /// </summary>
        public string Template => routeBuilder.RouteForApi($"environments{{/id}}{{?name,skip,ids,take,partialName}}");

        public string Index => routeBuilder.RouteForApi($"environments{{?skip,ids,take,partialName}}");

        /// <summary>
        /// The summary path has no id. Every filter is an optional query variable that is omitted
        /// when undefined.
        /// </summary>
        public string Summary => routeBuilder.RouteForApi("environments/summary{?ids,partialName,machinePartialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,hideEmptyEnvironments,shellNames,deploymentTargetTypes}");

        public string Get => routeBuilder.RouteForApi("environments/{id}");

        public string Metadata => routeBuilder.RouteForApi("environments/{id}/metadata");

        /// <summary>
        /// The id is a required path segment and the machine filters are optional. For example,
        /// id=Env1 with take=10 gives ".../environments/Env1/machines?take=10".
        /// </summary>
        public string GetMachines => routeBuilder.RouteForApi("environments/{id}/machines{?skip,take,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,shellNames,deploymentTargetTypes}");

        public string SortOrder => routeBuilder.RouteForApi("environments/sortorder");
        
        public string GetSinglyScopedVariableDetails => routeBuilder.RouteForApi("environments/{id}/singlyScopedVariableDetails");
    }
}
