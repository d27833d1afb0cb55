using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// An environment a release (or runbook) may be deployed or run to, with its link and the link to
/// preview a deployment there. Callers pick targets by Name, ignoring case.
/// </summary>
public class DeploymentPromotionTarget
{
    public DeploymentEnvironmentId Id { get; set; } = null!;

    public string Name { get; set; } = null!;

    public LinkCollection Links { get; set; } = new();
}
