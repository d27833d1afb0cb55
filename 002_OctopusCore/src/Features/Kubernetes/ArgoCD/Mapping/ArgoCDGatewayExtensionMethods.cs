/*
 * Maps an ArgoCD gateway model to its resource shape, copying each field across.
 */
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCd.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Kubernetes.ArgoCd.Mapping;

public static class ArgoCDGatewayExtensionMethods
{
    /// <summary>
    /// GrpcClientId becomes ClientId. The environment and tenant collections are copied into new
    /// arrays.
    /// </summary>
    public static ArgoCDGatewayResource ToArgoCDGatewayResource(this ArgoCDGateway gateway)
    {
        return new ArgoCDGatewayResource(
            gateway.Id,
            gateway.SpaceId,
            gateway.Name,
            gateway.GrpcClientId,
            gateway.EnvironmentIds.ToArray(),
            gateway.TenantIds.ToArray()
        );
    }
}
