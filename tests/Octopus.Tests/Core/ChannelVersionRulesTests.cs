/*
 * Runs the channel version rule test handler against requests built by one helper, with
 * NSubstitute stores in place of persistence. The feed store returns itself from
 * WithFullTableCache and holds no feeds, so any feed id passed in is unknown. Each test reads the
 * response's Errors list, in the order the handler adds the messages, and its two Satisfies flags.
 */
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core;

public class ChannelVersionRulesTests
{
    readonly IReadOnlyDocumentStore<Feed, string> feeds = Substitute.For<IReadOnlyDocumentStore<Feed, string>>();

    Task<TestChannelVersionRulesResponseV1> Test(string version, string range, string tag, string? feedId = null)
    {
        // Both setups happen before the handler is built: the cached view is the store itself, and
        // Query yields a fresh empty sequence on each call, so no feed lookup can succeed.
        feeds.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Feed, bool>?>()).Returns(feeds);
        feeds.Query().Returns(_ => Array.Empty<Feed>().AsQueryable());
        // The deployment process store is left without any setup.
        var handler = new TestChannelVersionRulesRequestV1Handler(feeds, Substitute.For<IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>>());
        return handler.Handle(new TestChannelVersionRulesRequestV1(new SpaceId("Spaces-1"), version)
        {
            VersionRange = range,
            PreReleaseTagPattern = tag,
            FeedId = feedId == null ? null : new FeedIdOrName(feedId)
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Channel_rules_check_a_semantic_version_against_the_range_and_the_pre_release_tag_pattern()
    {
        // [1.0,2.0) takes 1.0 inclusive and 2.0 exclusive, so 1.2.0-beta1 is inside and its tag
        // beta1 matches ^beta; 2.1.0 lies above the range and, with no pre-release tag, fails the
        // pattern.
        var inside = await Test("1.2.0-beta1", "[1.0,2.0)", "^beta");
        var outside = await Test("2.1.0", "[1.0,2.0)", "^beta");

        Assert.Empty(inside.Errors);
        Assert.True(inside.SatisfiesVersionRange);
        Assert.True(inside.SatisfiesPreReleaseTag);
        Assert.Empty(outside.Errors);
        Assert.False(outside.SatisfiesVersionRange);
        Assert.False(outside.SatisfiesPreReleaseTag);
    }

    [Fact]
    public async Task Channel_rules_report_a_bad_range_and_a_bad_pattern_as_errors_and_fail_both_checks()
    {
        // "[2.0" has no closing bound and "(" does not parse as a pattern, so each adds one error
        // and both checks fail, even though 1.2.0 itself is a valid version.
        var response = await Test("1.2.0", "[2.0", "(");

        Assert.Equal(new[] { "Invalid Version Range", "Invalid Pre-Release Tag" }, response.Errors);
        Assert.False(response.SatisfiesVersionRange);
        Assert.False(response.SatisfiesPreReleaseTag);
    }

    [Fact]
    public async Task Channel_rules_with_an_unknown_feed_report_it_and_the_missing_version_but_still_check_the_pattern()
    {
        // The expected errors come in the order feed, version, pattern, so the pattern is still
        // checked after the feed lookup fails, and the range check fails.
        var response = await Test("1.2.0", "", "(", "Feeds-404");

        Assert.Equal(new[] { "Unable to find feed `Feeds-404`", "Invalid Version Number", "Invalid Pre-Release Tag" }, response.Errors);
        Assert.False(response.SatisfiesVersionRange);
    }
}
