/*
 * Output shape for an ArgoCD gateway. It holds the gateway's id, space, name, gRPC client id, and
 * the resolved environment and tenant ids.
 */
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCd.MessageContracts;



/// <summary>
/// Every property is get-only and set in the constructor. The arrays can still be changed through
/// their elements.
/// </summary>
public class ArgoCDGatewayResource
{
    public ArgoCDGatewayResource(ArgoCDGatewayId id, SpaceId spaceId, string name, GrpcClientId clientId, DeploymentEnvironmentId[] environmentIds, TenantId[] tenantIds)
    {
        Id = id;
        SpaceId = spaceId;
        Name = name;
        ClientId = clientId;
        EnvironmentIds = environmentIds;
        TenantIds = tenantIds;
    }

    public ArgoCDGatewayId Id { get;  }
    public SpaceId SpaceId { get; }
    public string Name { get; }
    public GrpcClientId ClientId { get; }
    public DeploymentEnvironmentId[] EnvironmentIds { get; }
    public TenantId[] TenantIds { get; }
}
