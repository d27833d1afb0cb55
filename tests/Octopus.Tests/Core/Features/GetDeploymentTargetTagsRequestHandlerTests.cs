/*
 * Tests paging in the deployment target tags request handler: with three tags in the space and
 * Take set to 2, the handler returns a page of two tags.
 */
using Octopus.Core.Features.DeploymentTargetTags;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;
using DeploymentTargetTag = Octopus.Core.Model.DeploymentTargetTags.DeploymentTargetTag;

namespace Octopus.Tests.Core.Features;

public class GetDeploymentTargetTagsRequestHandlerTests
{
    [Fact]
    public async Task The_count_is_the_number_of_matching_tags_not_the_page_size()
    {
        var spaceId = new SpaceId("Spaces-1");
        var store = Substitute.For<IReadOnlyDocumentStore<DeploymentTargetTag, DeploymentTargetTagId>>();
        // WithQueryContext returns the same substitute, so the handler's later query calls reach
        // the stubbed Query.
        store.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string?>()).Returns(store);
        store.Query().Returns(new[] { "db", "web", "worker" }.Select(t => new DeploymentTargetTag(new DeploymentTargetTagId(t), spaceId)).AsQueryable());

        var response = await new GetDeploymentTargetTagsRequestHandler(store).Handle(new GetDeploymentTargetTagsRequest(spaceId) { Take = 2 }, CancellationToken.None);

        // Take limits the returned list, but Count must still report all three matching tags and
        // not the page of two.
        Assert.Equal(2, response.DeploymentTargetTags.Count);
        Assert.Equal(3, response.Count);
    }
}
