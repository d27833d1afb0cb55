/*
 * Scopes GitHubFeed documents with FeedView in the first permission position and FeedEdit in the
 * remaining three, the same as FeedRestriction.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class GitHubFeedRestriction : DocumentRestrictions<GitHubFeed>
    {
        public GitHubFeedRestriction()
        {
            AddScopedRestriction(Permission.FeedView,
                                 Permission.FeedEdit,
                                 Permission.FeedEdit,
                                 Permission.FeedEdit);
        }
    }
}
