/*
 * Defines the deployment form of the applied-manifest command. It passes space, project,
 * environment, step, machine, update time and manifest to the
 * PersistAppliedResourceManifestCommand base, and adds only the DeploymentId that applied the
 * manifest. The runbook-run form differs only in that last id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;

/// <summary>
/// Records a manifest that a deployment applied.
/// </summary>
[MessageContract]
public class PersistDeploymentAppliedResourceManifestCommand : PersistAppliedResourceManifestCommand
{
    protected PersistDeploymentAppliedResourceManifestCommand()
    {
    }

    /// <summary>
    /// The base constructor runs first, so the shared fields are set before DeploymentId.
    /// </summary>
    public PersistDeploymentAppliedResourceManifestCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, DeploymentActionId deploymentActionId, MachineId machineId, DateTimeOffset dateUpdated, ManifestWithSensitiveValues manifest, DeploymentId deploymentId)
        : base(spaceId, projectId, environmentId, deploymentActionId, machineId, dateUpdated, manifest)
    {
        DeploymentId = deploymentId;
    }

    [Required]
    public DeploymentId DeploymentId { get; set; } = default!;
}
