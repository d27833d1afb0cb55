/*
 * Builds the single space-scoped dashboard configuration route, which takes no parameters.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class DashboardConfigurationRoutes : SpaceScopedRoutes
    {
        public DashboardConfigurationRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template => Route("dashboardconfiguration");
    }
}
