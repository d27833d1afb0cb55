using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using Octopus.Core.Packages;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// The older form of <see cref="TestChannelVersionRulesRequestV1"/>: the tag pattern is named
/// PreReleaseTag, the step comes first in Actions, and ProjectId carries the deployment process id
/// that the V1 request names DeploymentProcessId.
/// </summary>
[MessageContract]
public class TestChannelVersionRulesRequest : IRequest<TestChannelVersionRulesRequest, TestChannelVersionRulesResponse>, ISpaceScoped
{
    public TestChannelVersionRulesRequest(SpaceId spaceId, string version)
    {
        SpaceId = spaceId;
        Version = version;
    }

    protected TestChannelVersionRulesRequest()
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = null!;

    [Required] public string Version { get; set; } = null!;

    [Optional] public string VersionRange { get; set; } = null!;

    [Optional] public string PreReleaseTag { get; set; } = null!;

    [Optional] public FeedIdOrName? FeedId { get; set; }

    [Optional] public FeedType? FeedType { get; set; }

    [Optional] public string[] Actions { get; set; } = [];

    [Optional] public DeploymentProcessId? ProjectId { get; set; }
}
