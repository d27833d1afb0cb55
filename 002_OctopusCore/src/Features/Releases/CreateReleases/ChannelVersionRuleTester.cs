/*
 * Tests a package version against a channel version rule. It sends the rule's version range and
 * tag pattern as a mediator request, then copies the reply's errors and its two satisfaction flags
 * into the result. A null rule or an empty version is answered without sending any request.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Releases.CreateReleases;

public class ChannelVersionRuleTester : IChannelVersionRuleTester
{
    public async Task<ChannelVersionRuleTestResult> Test(IMediator mediator, ChannelVersionRuleResource? rule, SpaceId spaceId, string packageVersion, string feedId, CancellationToken cancellationToken)
    {
        // This check runs first, so a null rule with an empty version gives Null, not Failed.
        if (rule == null)
            return ChannelVersionRuleTestResult.Null();

        if (string.IsNullOrEmpty(packageVersion))
            return ChannelVersionRuleTestResult.Failed();

        TestChannelVersionRulesRequestV1 request = new(spaceId, packageVersion)
        {
            VersionRange = rule.VersionRange,
            PreReleaseTagPattern = rule.Tag,
            FeedId = feedId.ToFeedIdOrName()
        };

        var response = await mediator.Request<TestChannelVersionRulesRequestV1, TestChannelVersionRulesResponseV1>(request, cancellationToken);
        return new ChannelVersionRuleTestResult
        {
            Errors = response.Errors,
            SatisfiesVersionRange = response.SatisfiesVersionRange,
            SatisfiesPreReleaseTag = response.SatisfiesPreReleaseTag
        };
    }
}
