/*
 * Gives GitHub feeds in a space the same conventional rule that FeedRestrictionDefinition sets.
 * Viewing needs FeedView, editing, creating and deleting need FeedEdit, and there is no project or
 * environment scoping.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GitHubFeedRestrictionDefinition: SpaceDocumentRestrictionDefinition<GitHubFeed, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<GitHubFeed, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => 
                    conventions.View(Permission.FeedView).Edit(Permission.FeedEdit).Create(Permission.FeedEdit).Delete(Permission.FeedEdit), 
                scoping => scoping.NotScoped());
    }
}
