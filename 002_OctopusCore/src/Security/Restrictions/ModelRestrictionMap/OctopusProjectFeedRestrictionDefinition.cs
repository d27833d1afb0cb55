/*
 * Restricts project feeds in a space with the same unscoped rule as the NuGet and Maven feeds:
 * FeedView to view, and FeedEdit for every change.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class OctopusProjectFeedRestrictionDefinition : SpaceDocumentRestrictionDefinition<OctopusProjectFeed, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<OctopusProjectFeed, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.FeedView).Edit(Permission.FeedEdit).Create(Permission.FeedEdit).Delete(Permission.FeedEdit), scoping => scoping.NotScoped());
        }
    }
}
