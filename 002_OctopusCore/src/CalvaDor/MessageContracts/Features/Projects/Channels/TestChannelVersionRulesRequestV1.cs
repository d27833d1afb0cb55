using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using Octopus.Core.Packages;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Tests a sample version against a channel's version range and pre-release tag pattern. The
/// version format comes from FeedType, else the feed, else the named step's package feed.
/// </summary>
[MessageContract]
public class TestChannelVersionRulesRequestV1 : IRequest<TestChannelVersionRulesRequestV1, TestChannelVersionRulesResponseV1>, ISpaceScoped
{
    public TestChannelVersionRulesRequestV1(SpaceId spaceId, string version)
    {
        SpaceId = spaceId;
        Version = version;
    }

    protected TestChannelVersionRulesRequestV1()
    {
    }

    [Required] public SpaceId SpaceId { get; set; } = null!;

    [Required] public string Version { get; set; } = null!;

    [Optional] public string VersionRange { get; set; } = null!;

    [Optional] public string PreReleaseTagPattern { get; set; } = null!;

    [Optional] public FeedIdOrName? FeedId { get; set; }

    [Optional] public FeedType? FeedType { get; set; }

    [Optional] public string? StepName { get; set; }

    [Optional] public DeploymentProcessId? DeploymentProcessId { get; set; }
}
