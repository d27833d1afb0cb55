/*
 * Creates or updates a feed from posted form values and saves the session immediately.
 */
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
    public class SaveFeedCommand
    {
        readonly IDocumentSession session;

        public SaveFeedCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditFeedPostModel input)
        {
            var feed = string.IsNullOrWhiteSpace(input.Id) ? new Feed(input.Name, input.FeedUri) : session.Load<Feed>(input.Id);
            feed.Name = input.Name;
            feed.FeedUri = input.FeedUri;
            // Credentials are set for new feeds and when ChangePassword is ticked; otherwise the
            // stored username and password stay as they are. A null password is saved as empty.
            if (input.ChangePassword || !input.IsExisting)
            {
                feed.SetCredentials(input.Username, input.Password ?? string.Empty);
            }

            session.Store(feed);
            session.SaveChanges();
        }
    }
}
