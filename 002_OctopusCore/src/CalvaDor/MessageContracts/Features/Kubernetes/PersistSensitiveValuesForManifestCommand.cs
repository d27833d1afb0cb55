using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// Records the sensitive values of an execution that applied Kubernetes manifests, so the applied
/// manifests can be masked later. Each kind of execution (deployment, runbook run) has its own
/// command; the values are added to those already kept for that execution.
/// </summary>
[MessageContract]
public abstract class PersistSensitiveValuesForManifestCommand : ICommand<PersistSensitiveValuesForManifestCommand, PersistSensitiveValuesForManifestResponse>, ISpaceScoped
{
    protected PersistSensitiveValuesForManifestCommand()
    {
    }

    protected PersistSensitiveValuesForManifestCommand(SpaceId spaceId, SensitiveStringArray sensitiveValues)
    {
        SpaceId = spaceId;
        SensitiveValues = sensitiveValues;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public SensitiveStringArray SensitiveValues { get; set; } = default!;
}

/// <summary>
/// The sensitive values of a deployment that applied Kubernetes manifests.
/// </summary>
[MessageContract]
public class PersistDeploymentSensitiveValuesForManifestCommand : PersistSensitiveValuesForManifestCommand
{
    protected PersistDeploymentSensitiveValuesForManifestCommand()
    {
    }

    public PersistDeploymentSensitiveValuesForManifestCommand(SpaceId spaceId, SensitiveStringArray sensitiveValues, DeploymentId deploymentId) : base(spaceId, sensitiveValues)
    {
        DeploymentId = deploymentId;
    }

    [Required]
    public DeploymentId DeploymentId { get; set; } = default!;
}

/// <summary>
/// The sensitive values of a runbook run that applied Kubernetes manifests.
/// </summary>
[MessageContract]
public class PersistRunbookRunSensitiveValuesForManifestCommand : PersistSensitiveValuesForManifestCommand
{
    protected PersistRunbookRunSensitiveValuesForManifestCommand()
    {
    }

    public PersistRunbookRunSensitiveValuesForManifestCommand(SpaceId spaceId, SensitiveStringArray sensitiveValues, RunbookRunId runbookRunId) : base(spaceId, sensitiveValues)
    {
        RunbookRunId = runbookRunId;
    }

    [Required]
    public RunbookRunId RunbookRunId { get; set; } = default!;
}

[MessageContract]
public class PersistSensitiveValuesForManifestResponse
{
}
