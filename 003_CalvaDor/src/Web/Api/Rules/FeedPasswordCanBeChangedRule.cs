/*
 * After mapping, sets the feed's credentials from the resource. A non-empty NewValue becomes the
 * new password. A null Password, or one without a value, clears it. A Password that has a value
 * but an empty NewValue leaves the credentials untouched.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FeedPasswordCanBeChangedRule : PersistenceRule<Feed, FeedResource>
    {
        public override string Description { get { return "The feed password can be changed using the `NewPassword` property."; } }

        protected override void AfterMapBeforeStore(Feed feed, FeedResource feedResource, ISpecialRuleContext context)
        {
            // Username is written only on the branches that call SetCredentials.
            if (feedResource.Password != null && !string.IsNullOrEmpty(feedResource.Password.NewValue))
            {
                feed.SetCredentials(feedResource.Username, feedResource.Password.NewValue);
                return;
            }

            if (feedResource.Password != null && !feedResource.Password.HasValue)
            {
                feed.SetCredentials(feedResource.Username, null);
                return;
            }

            if (feedResource.Password == null)
            {
                feed.SetCredentials(feedResource.Username, null);
                return;
            }
        }
    }
}
