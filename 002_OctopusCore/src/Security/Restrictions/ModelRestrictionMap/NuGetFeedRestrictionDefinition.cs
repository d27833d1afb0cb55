/*
 * Restricts NuGet feeds in a space with the same unscoped rule as Maven feeds: FeedView to view,
 * and FeedEdit to edit, create or delete.
 */
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class NuGetFeedRestrictionDefinition : SpaceDocumentRestrictionDefinition<NuGetFeed, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<NuGetFeed, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.FeedView).Edit(Permission.FeedEdit).Create(Permission.FeedEdit).Delete(Permission.FeedEdit), scoping => scoping.NotScoped());
        }
    }
}
