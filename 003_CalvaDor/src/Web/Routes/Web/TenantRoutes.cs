/*
 * Builds the space-scoped route that shows a single tenant by id.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class TenantRoutes : SpaceScopedRoutes
    {
        public TenantRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("tenants/{id}");
    }
}
