/*
 * Builds the feed list model by loading every feed, converting each one with FeedModelBuilder, and
 * sorting the result by name.
 */
using System.Linq;
using Octopus.Core.Model;
using Raven.Client.Linq;
using Raven.Client;

namespace Octopus.Portal.Areas.Configuration.Models.Feeds
{
    public class IndexModelBuilder
    {
        readonly IDocumentSession session;
        readonly FeedModelBuilder feedModelBuilder;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
            feedModelBuilder = new FeedModelBuilder();
        }

        public IndexModel CreateFrom()
        {
            // The query is materialised first, so the conversion and the name sort run in memory
            // on the loaded documents.
            var allFeeds = session.Query<Feed>().ToList();
            return new IndexModel
            {
                Feeds = allFeeds.Select(f => feedModelBuilder.CreateFrom(f)).OrderBy(f => f.Name).ToList(),
            };
        }
    }
}
