/*
 * Combines the built-in feed's custom rules, which forbid deletion and changes to feed type or
 * credentials, with a scoped list that puts FeedView first and FeedEdit in the other three slots.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class BuiltInFeedRestriction : DocumentRestrictions<BuiltInFeed>
    {
        public BuiltInFeedRestriction()
        {
            Add<BuiltInFeedCustomRestriction>();
            AddScopedRestriction(Permission.FeedView,
                Permission.FeedEdit,
                Permission.FeedEdit,
                Permission.FeedEdit);
        }
    }
}
