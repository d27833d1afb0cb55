/*
 * Summary row for one ArgoCD gateway in a listing, covering identity, scope, application count,
 * health and web UI address. Values come straight from the constructor with no computation.
 */
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    public class ArgoCDInstanceSummaryResource
    {
        public ArgoCDInstanceSummaryResource(ArgoCDGatewayId gatewayId, SpaceId spaceId, string name, 
            DeploymentEnvironmentId[] environmentIds, TenantId[] tenantIds, int applicationCount, ArgoCDGatewayHealthStatus healthStatus, string webUIUri)
        {
            // Id repeats GatewayId as its raw string, taken from gatewayId.Value. Both are
            // get-only and set from the same argument, so they cannot drift apart.
            Id = gatewayId.Value;
            GatewayId = gatewayId;
            SpaceId = spaceId;
            Name = name;
            EnvironmentIds = environmentIds;
            TenantIds = tenantIds;
            ApplicationCount = applicationCount;
            HealthStatus = healthStatus;
            WebUIUri = webUIUri;
        }

        public string Id { get; }
        public ArgoCDGatewayId GatewayId { get; }
        public SpaceId SpaceId { get; }
        public string Name { get; }
        public DeploymentEnvironmentId[] EnvironmentIds { get; }
        public TenantId[] TenantIds { get; }
        public int ApplicationCount { get; }
        public ArgoCDGatewayHealthStatus HealthStatus { get; }
        /// <summary>
        /// WebUIUri is the only property here with a setter, so it can be replaced after
        /// construction while every other value stays fixed.
        /// </summary>
        public string WebUIUri { get; set; }
    }
}
