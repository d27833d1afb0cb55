// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
// It stays in Octopus.Core rather than stubs/Octopus.Observability because it carries Octopus.Core's own ids
// (SpaceId, ProjectId, ...) and the manifest type, and a stand-in project cannot reference the part that references it.
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// Records the resources a step applied on a Kubernetes target as the desired state that the
/// cluster's monitor compares the live resources with. Deployment and tenant are absent for runbook
/// runs and untenanted work.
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
