/*
 * One space-scoped route, tenantvariables/all, optionally filtered by projectId as a query
 * variable.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class TenantVariableRoutes : SpaceScopedRoutes
    {
        public TenantVariableRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template
            => Route("tenantvariables/all{?projectId}");
    }
}
