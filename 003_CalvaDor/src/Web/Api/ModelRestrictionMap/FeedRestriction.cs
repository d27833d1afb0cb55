/*
 * Scopes every Feed subtype with FeedView for the first permission position and FeedEdit for the
 * other three.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class FeedRestriction<TFeed> : DocumentRestrictions<TFeed> where TFeed : Feed
    {
        public FeedRestriction()
        {
            AddScopedRestriction(
                Permission.FeedView, Permission.FeedEdit, Permission.FeedEdit, Permission.FeedEdit);
        }
    }
}
