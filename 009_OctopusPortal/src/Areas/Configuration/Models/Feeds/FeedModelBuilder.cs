/*
 * Copies a stored Feed's id, name, URI and username into a FeedModel; Rebuild returns its argument
 * unchanged.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
    public class FeedModelBuilder
    {
        public FeedModel CreateFrom(Feed entity)
        {
            // No password is copied.
            return new FeedModel
            {
                Id = entity.Id,
                Name = entity.Name,
                FeedUri = entity.FeedUri,
                Username = entity.Username,
            };
        }

        public FeedModel Rebuild(FeedModel model)
        {
            return model;
        }
    }
}
