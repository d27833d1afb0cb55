/*
 * Builds the space-scoped report of deployments counted by week, optionally narrowed to a list of
 * project ids.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ReportingRoutes : SpaceScopedRoutes
    {
        public ReportingRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string DeploymentsCountedByWeekTemplate => Route("reporting/deployments-counted-by-week{?projectIds}");
    }
}
