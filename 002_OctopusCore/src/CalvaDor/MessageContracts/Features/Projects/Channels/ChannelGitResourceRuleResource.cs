using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// A rule of a channel on Git resources: which actions' Git dependencies it covers and the patterns
/// their references must match.
/// </summary>
public class ChannelGitResourceRuleResource
{
    public string Id { get; set; } = default!;

    public List<DeploymentActionGitDependencyResource> GitDependencyActions { get; set; } = new();

    public List<string> Rules { get; set; } = new();
}
