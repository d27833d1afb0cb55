// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// Records a manifest a step applied on a target as the desired state of that resource, for the
/// monitor to compare the live state with (the "k8s-manifest-applied" service message).
/// DeploymentId is set only when a deployment applied it; tenant and namespace may be absent.
/// Its handler is the library's (not rebuilt).
/// </summary>
public class UpdateDesiredResourceCommand : ICommand<UpdateDesiredResourceCommand, UpdateDesiredResourceResponse>
{
    public UpdateDesiredResourceCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, MachineId targetId, DateTimeOffset dateUpdated, ManifestWithSensitiveValues manifest)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        TargetId = targetId;
        DateUpdated = dateUpdated;
        Manifest = manifest;
    }

    public SpaceId SpaceId { get; }
    public ProjectId ProjectId { get; }
    public DeploymentEnvironmentId EnvironmentId { get; }
    public MachineId TargetId { get; }
    public DateTimeOffset DateUpdated { get; }
    public ManifestWithSensitiveValues Manifest { get; }
    public DeploymentId? DeploymentId { get; init; }
    public TenantId? TenantId { get; init; }
    public string? KubernetesNamespace { get; init; }
}

public class UpdateDesiredResourceResponse
{
}
