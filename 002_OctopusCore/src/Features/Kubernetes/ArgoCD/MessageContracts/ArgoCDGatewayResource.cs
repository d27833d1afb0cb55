/*
 * Read-only snapshot of an ArgoCD gateway: its identity, gRPC client id, health state, web UI
 * address, install details and the environments and tenants it is scoped to. The constructor fixes
 * every property. The two id arrays are stored by reference, though, so their contents can still
 * change through the caller's array.
 */
using NodaTime;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    public class ArgoCDGatewayResource
    {
        public ArgoCDGatewayResource(ArgoCDGatewayId id, SpaceId spaceId, string name, GrpcClientId clientId, ArgoCDGatewayHealthStatus healthStatus, Instant? healthLastChecked, ServerTaskId healthCheckServerTaskId, string webUIUri, ArgoCDGatewayInstallDetailsResource installDetails, DeploymentEnvironmentId[] environmentIds, TenantId[] tenantIds)
        {
            Id = id;
            SpaceId = spaceId;
            Name = name;
            ClientId = clientId;
            HealthStatus = healthStatus;
            // A nullable NodaTime Instant where null means no check time is recorded. It is stored
            // independently of HealthStatus and HealthCheckServerTaskId.
            HealthLastChecked = healthLastChecked;
            HealthCheckServerTaskId = healthCheckServerTaskId;
            WebUIUri = webUIUri;
            InstallDetails = installDetails;
            EnvironmentIds = environmentIds;
            TenantIds = tenantIds;
        }

        public ArgoCDGatewayId Id { get; }
        public SpaceId SpaceId { get;  }
        public string Name { get;  }
        public GrpcClientId ClientId { get;  }
        public ArgoCDGatewayHealthStatus HealthStatus { get; }
        public Instant? HealthLastChecked { get; }
        public ServerTaskId HealthCheckServerTaskId { get; }
        public string WebUIUri { get; }
        public ArgoCDGatewayInstallDetailsResource InstallDetails { get; }
        public DeploymentEnvironmentId[] EnvironmentIds { get; }
        public TenantId[] TenantIds { get; }
    }
}
