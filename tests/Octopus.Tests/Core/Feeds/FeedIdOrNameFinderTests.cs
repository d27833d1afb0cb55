/*
 * Checks that finding feeds by a value that differs only in letter case from a feed's name returns
 * that same instance once and leaves the not-found list empty.
 */
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Model.Docker;

namespace Octopus.Tests.Core.Feeds;

public class FeedIdOrNameFinderTests
{
    [Fact]
    public void A_name_matched_in_another_case_is_found_and_not_reported_missing()
    {
        var feed = new DockerFeed(new SpaceId("Spaces-1"), new FeedId("Feeds-1"), "MyFeed", "myfeed");

        var (feeds, notFound) = FeedIdOrNameFinder.Find([feed], [new FeedIdOrName("myfeed")]);

        Assert.Same(feed, Assert.Single(feeds));
        Assert.Empty(notFound);
    }
}
