/*
 * Builds space-scoped environment templates: list, summary with machine filters, machines per
 * environment, sort order and singly scoped variable details.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class EnvironmentRoutes : SpaceScopedRoutes
    {
        public EnvironmentRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Template also accepts name, which Index does not; the other query values match.
        /// </summary>
        public string Template => Route("environments{/id}{?name,skip,ids,take,partialName}");
        public string Index => Route("environments{?skip,ids,take,partialName}");

        /// <summary>
        /// Summary mixes environment filters with machine filters such as machinePartialName, roles
        /// and healthStatuses, plus hideEmptyEnvironments.
        /// </summary>
        public string Summary => Route("environments/summary{?ids,partialName,machinePartialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags,hideEmptyEnvironments}");
        public string Get => Route("environments/{id}");
        public string GetMachines => Route("environments/{id}/machines{?skip,take,partialName,roles,isDisabled,healthStatuses,commStyles,tenantIds,tenantTags}");
        public string SortOrder => Route("environments/sortorder");
        public string GetSinglyScopedVariableDetails => Route("environments/{id}/singlyScopedVariableDetails");
    }
}
