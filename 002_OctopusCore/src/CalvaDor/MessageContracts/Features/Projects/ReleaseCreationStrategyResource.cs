using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// How a project creates releases by itself: the package whose push triggers it, the legacy step
/// id older clients send, and the channel the releases go to.
/// </summary>
public class ReleaseCreationStrategyResource
{
    public DeploymentActionPackageResource? ReleaseCreationPackage { get; set; }

    public string? LegacyReleaseCreationPackageStepId { get; set; }

    public ChannelId? ChannelId { get; set; }
}
