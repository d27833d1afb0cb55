/*
 * Scopes MavenFeed documents with FeedView in the first position and FeedEdit in the other three,
 * the same as the other feed types.
 */
using Octopus.Core.Model.Maven;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class MavenFeedRestriction : DocumentRestrictions<MavenFeed>
    {
        public MavenFeedRestriction()
        {
            AddScopedRestriction(Permission.FeedView,
                                 Permission.FeedEdit,
                                 Permission.FeedEdit,
                                 Permission.FeedEdit);
        }
    }
}
