/*
 * Tenant routes inside the current space, combining {id} routes with fixed segments such as
 * status, all, tag-test and variables-missing.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class TenantRoutes : SpaceScopedRoutes
    {
        public TenantRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template
            => Route("tenants{/id}{?skip,projectId,name,tags,take,ids,partialName}");

        public string Status => Route("tenants/status");

        public string Get => Route("tenants/{id}");

        /// <summary>
        /// All filters like Template but takes no skip or take.
        /// </summary>
        public string All
            => Route("tenants/all{?projectId,ids,name,tags,partialName}");

        public string Index
            => Route("tenants{?skip,projectId,ids,take,partialName}");

        public string Logo => Route("tenants/{id}/logo{?cb}");

        public string Variables => Route("tenants/{id}/variables");

        public string TenantTagTest => Route("tenants/tag-test{?tenantIds,tags}");

        /// <summary>
        /// Every query variable here is optional, so any filter can be left out.
        /// </summary>
        public string MissingVariables => Route("tenants/variables-missing{?tenantId,projectId,environmentId,includeDetails}");
    }
}
