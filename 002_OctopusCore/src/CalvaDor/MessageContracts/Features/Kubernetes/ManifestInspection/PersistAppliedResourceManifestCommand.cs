using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;

/// <summary>
/// Records a Kubernetes resource manifest that a step applied on a target, so the resource can be
/// inspected later. The concrete commands say whether a deployment or a runbook run applied it.
/// </summary>
[MessageContract]
public abstract class PersistAppliedResourceManifestCommand : ICommand<PersistAppliedResourceManifestCommand, PersistAppliedResourceManifestResponse>, ISpaceScoped
{
    protected PersistAppliedResourceManifestCommand()
    {
    }

    protected PersistAppliedResourceManifestCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, DeploymentActionId deploymentActionId, MachineId machineId, DateTimeOffset dateUpdated, ManifestWithSensitiveValues manifest)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
        DeploymentActionId = deploymentActionId;
        MachineId = machineId;
        DateUpdated = dateUpdated;
        Manifest = manifest;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = default!;

    [Required]
    public DeploymentActionId DeploymentActionId { get; set; } = default!;

    [Required]
    public MachineId MachineId { get; set; } = default!;

    [Required]
    public DateTimeOffset DateUpdated { get; set; }

    [Required]
    public ManifestWithSensitiveValues Manifest { get; set; } = default!;

    [Optional]
    public TenantId? TenantId { get; set; }

    /// <summary>
    /// The namespace to use for a resource whose manifest names none.
    /// </summary>
    [Optional]
    public string? KubernetesNamespace { get; set; }
}
