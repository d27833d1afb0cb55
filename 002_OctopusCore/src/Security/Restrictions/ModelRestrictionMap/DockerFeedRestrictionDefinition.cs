/*
 * Sets permissions for Docker feeds in a space: FeedView to read, and FeedEdit for edit, create
 * and delete.
 */
using Octopus.Core.Model.Docker;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DockerFeedRestrictionDefinition : SpaceDocumentRestrictionDefinition<DockerFeed, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DockerFeed, string> restrictionBuilder)
    {
        // No scope selector is given, so these checks rest on FeedView and FeedEdit alone.
        return restrictionBuilder
            .AddConventionalRestriction(
                convention => convention.View(Permission.FeedView)
                    .Edit(Permission.FeedEdit)
                    .Create(Permission.FeedEdit)
                    .Delete(Permission.FeedEdit),
                scoping => scoping.NotScoped());
    }
}
