/*
 * Defines the feed form models: FeedModel holds the displayed fields, EditFeedPostModel adds the
 * password-change inputs, and EditFeedViewModel is the type the edit view binds to.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
    public class FeedModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FeedUri { get; set; }
        public string Username { get; set; }
    }

    public class EditFeedPostModel : FeedModel
    {
        public bool ChangePassword { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// A blank or whitespace Id marks a feed that has not been saved yet.
        /// </summary>
        public bool IsExisting { get { return !string.IsNullOrWhiteSpace(Id); } }
    }

    public class EditFeedViewModel : EditFeedPostModel
    {
    }
}
