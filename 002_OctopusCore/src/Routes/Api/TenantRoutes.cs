/*
 * Holds the tenant API templates, covering listing, a full unpaged list, status, logos, variables,
 * tag testing and missing-variable checks. Each property calls RouteForApi on every read.
 */
using System;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TenantRoutes
    {
        readonly RouteBuilder routeBuilder;
        public TenantRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Unlike Index, this query list carries name, tags and clone but not isDisabled, so the
        /// two do not mirror each other.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("tenants{/id}{?skip,projectId,name,tags,take,ids,clone,partialName,clonedFromTenantId}");
        public string Status => routeBuilder.RouteForApi("tenants/status");
        public string Get => routeBuilder.RouteForApi("tenants/{id}");
        /// <summary>
        /// All takes no skip or take, unlike Index, and adds name and tags filters.
        /// </summary>
        public string All => routeBuilder.RouteForApi("tenants/all{?projectId,ids,name,tags,partialName,isDisabled}");
        public string Index => routeBuilder.RouteForApi("tenants{?skip,projectId,ids,take,partialName,isDisabled,clonedFromTenantId}");
        public string Logo => routeBuilder.RouteForApi("tenants/{id}/logo{?cb}");
        public string Variables => routeBuilder.RouteForApi("tenants/{id}/variables");
        public string TenantTagTest => routeBuilder.RouteForApi("tenants/tag-test{?tenantIds,tags}");
        /// <summary>
        /// Every query variable is optional, so the check can be narrowed by tenant, project or
        /// environment, or left wide.
        /// </summary>
        public string MissingVariables => routeBuilder.RouteForApi("tenants/variables-missing{?tenantId,projectId,environmentId,includeDetails}");
    }
}
