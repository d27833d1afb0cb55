// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// The live manifest of one resource a Kubernetes monitor reports for a deployment target (second form of the answer).
/// </summary>
public class GetLiveKubernetesResourceManifestRequestV2 : IRequest<GetLiveKubernetesResourceManifestRequestV2, GetResourceManifestResponseV2>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

    public TenantId? TenantId { get; set; }

    [Required]
    public MachineId SourceId { get; set; } = null!;

    [Required]
    public string DesiredOrKubernetesMonitoredResourceId { get; set; } = null!;
}
