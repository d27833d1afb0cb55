/*
 * Builds space-scoped dashboard templates: a filtered main view and a dynamic view chosen by
 * project and environment lists.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class DashboardRoutes : SpaceScopedRoutes
    {
        public DashboardRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("dashboard{?projectId,releaseId,selectedTenants,selectedTags,showAll,highestLatestVersionPerProjectAndEnvironment}");
        public string DynamicTemplate => Route("dashboard/dynamic{?projects,environments,includePrevious}");
    }
}
