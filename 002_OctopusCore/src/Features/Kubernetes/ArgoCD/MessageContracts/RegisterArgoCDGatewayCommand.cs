/*
 * Command for registering an ArgoCD gateway in a space under a gRPC client id. Environments and
 * tenants are given as id-or-slug values, while the resource holds resolved ids. Tenants is the
 * only field marked optional.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCd.MessageContracts;

public class RegisterArgoCDGatewayCommand : ICommand<RegisterArgoCDGatewayCommand, RegisterArgoCDGatewayResponse>
{
    /// <summary>
    /// A parameterless constructor that lets reflection-based creators and derived types build an
    /// empty instance, which is then filled through the setters.
    /// </summary>
    protected RegisterArgoCDGatewayCommand()
    {

    }

    public RegisterArgoCDGatewayCommand(SpaceId spaceId, GrpcClientId clientId, string name, DeploymentEnvironmentIdOrSlug[] environments, TenantIdOrSlug[] tenants)
    {
        SpaceId = spaceId;
        ClientId = clientId;
        Name = name;
        Environments = environments;
        Tenants = tenants;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    [Required]
    public GrpcClientId ClientId { get; set; }
    [Required]
    public string Name { get; set; }
    [Required]
    public DeploymentEnvironmentIdOrSlug[] Environments { get; set; }
    /// <summary>
    /// May be null or empty, since it is optional, unlike Environments.
    /// </summary>
    [Optional]
    public TenantIdOrSlug[] Tenants { get; set; }
}
