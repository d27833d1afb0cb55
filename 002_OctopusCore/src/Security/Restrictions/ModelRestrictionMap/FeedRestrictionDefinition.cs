/*
 * Sets the access rule for feed documents of any type TFeed derived from Feed, keyed by string id.
 * Viewing needs FeedView, while editing, creating and deleting need FeedEdit, and the rule is not
 * scoped to projects or environments.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class FeedRestrictionDefinition<TFeed>: SpaceDocumentRestrictionDefinition<TFeed, string> where TFeed : Feed
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TFeed, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.FeedView).Edit(Permission.FeedEdit).Create(Permission.FeedEdit).Delete(Permission.FeedEdit), 
                    scoping => scoping.NotScoped());
        }
    }
}
