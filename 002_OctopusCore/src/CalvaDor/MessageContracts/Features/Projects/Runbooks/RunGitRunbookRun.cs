using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// One run to start of a runbook kept in Git: the environment it runs in and the run's options.
/// Lists start empty; a null tenant runs untenanted, and a null FailTargetDiscovery means false.
/// </summary>
public class RunGitRunbookRun
{
    public RunGitRunbookRun(DeploymentEnvironmentId environmentId)
    {
        EnvironmentId = environmentId;
    }

    public DeploymentEnvironmentId EnvironmentId { get; }

    public TenantId? TenantId { get; set; }

    public bool ForcePackageDownload { get; set; }

    public bool UseGuidedFailure { get; set; }

    public DebugModeValue? DebugMode { get; set; }

    public PriorityModeValue? Priority { get; set; }

    public bool? FailTargetDiscovery { get; set; }

    public string? Comments { get; set; }

    public DateTimeOffset? QueueTime { get; set; }

    public DateTimeOffset? QueueTimeExpiry { get; set; }

    public string[] SpecificMachineIds { get; set; } = [];

    public string[] ExcludedMachineIds { get; set; } = [];

    public string[] SkipActions { get; set; } = [];

    public Dictionary<string, string>? FormValues { get; set; }

    public ChangeRequestSettings[]? ChangeRequestSettings { get; set; }
}
