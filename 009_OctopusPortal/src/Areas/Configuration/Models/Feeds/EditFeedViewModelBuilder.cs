/*
 * Builds the feed edit form, either empty for a new feed or filled from the stored Feed, and
 * resets a failed post before it is shown again.
 */
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
    public class EditFeedViewModelBuilder
    {
        readonly IDocumentSession session;

        public EditFeedViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditFeedViewModel CreateFrom(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return new EditFeedViewModel();
            }

            // The password is never copied into the form, so an existing feed's credentials change
            // only when ChangePassword is posted.
            var entity = session.Load<Feed>(id);

            return new EditFeedViewModel
            {
                Id = entity.Id,
                Name = entity.Name,
                FeedUri = entity.FeedUri,
                Username = entity.Username,
            };
        }

        public EditFeedViewModel Rebuild(EditFeedViewModel model)
        {
            model.Password = string.Empty;
            model.ChangePassword = false;
            return model;
        }
    }
}
