/*
 * Defines the runbook-run form of the applied-manifest command. The shared fields go to the
 * PersistAppliedResourceManifestCommand base, and this class adds the RunbookRunId that applied
 * the manifest. Its constructor takes the same leading parameters, in the same order, as the
 * deployment form, so both can be built from the same values.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;

/// <summary>
/// Records a manifest that a runbook run applied.
/// </summary>
[MessageContract]
public class PersistRunbookRunAppliedResourceManifestCommand : PersistAppliedResourceManifestCommand
{
    protected PersistRunbookRunAppliedResourceManifestCommand()
    {
    }

    /// <summary>
    /// Only the last parameter differs from the deployment form; the base constructor sets the rest
    /// first.
    /// </summary>
    public PersistRunbookRunAppliedResourceManifestCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId, DeploymentActionId deploymentActionId, MachineId machineId, DateTimeOffset dateUpdated, ManifestWithSensitiveValues manifest, RunbookRunId runbookRunId)
        : base(spaceId, projectId, environmentId, deploymentActionId, machineId, dateUpdated, manifest)
    {
        RunbookRunId = runbookRunId;
    }

    [Required]
    public RunbookRunId RunbookRunId { get; set; } = default!;
}
