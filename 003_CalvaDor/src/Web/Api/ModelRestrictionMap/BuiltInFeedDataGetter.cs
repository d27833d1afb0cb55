/*
 * Defines the snapshot of a built-in feed's feed type, username and password, and the getter that
 * builds that snapshot from a model for the restriction data store.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Packages;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UnmodifiedBuiltInFeedData
    {
        public UnmodifiedBuiltInFeedData(FeedType feedType, string username, string password)
        {
            FeedType = feedType;
            Username = username;
            Password = password;
        }

        public FeedType FeedType { get; }
        public string Username { get; }
        public string Password { get; }
    }

    public class BuiltInFeedDataGetter : IRestrictionDataGetter<BuiltInFeed, UnmodifiedBuiltInFeedData>
    {
        public UnmodifiedBuiltInFeedData FetchData(BuiltInFeed model)
        {
            // The snapshot keeps the values held at fetch time, so reassigning the model's
            // properties afterwards leaves it unchanged; CanUpdate relies on this to detect
            // changes.
            return new UnmodifiedBuiltInFeedData(model.FeedType, model.Username, model.Password);
        }
    }
}
