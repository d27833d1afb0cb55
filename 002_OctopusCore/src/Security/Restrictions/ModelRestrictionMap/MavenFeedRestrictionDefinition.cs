/*
 * Restricts Maven feeds in a space with one unscoped conventional rule: viewing needs FeedView,
 * and editing, creating and deleting all need the single FeedEdit permission.
 */
using Octopus.Core.Model.Maven;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MavenFeedRestrictionDefinition : SpaceDocumentRestrictionDefinition<MavenFeed, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<MavenFeed, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.FeedView).Edit(Permission.FeedEdit).Create(Permission.FeedEdit).Delete(Permission.FeedEdit), scoping => scoping.NotScoped());
        }
    }
}
