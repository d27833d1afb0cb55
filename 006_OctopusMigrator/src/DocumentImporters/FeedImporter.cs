using System;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;

namespace Octopus.Migrator.DocumentImporters
{
    public class FeedImporter : ConventionBasedImporter<Feed, FeedValidator>
    {
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner { Key = source.SourceId, OwnerId = null };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Feed destination)
        {
            return destination.Id;
        }

        protected override Feed Convert(ImportedDocument source, ImportContext context, string id, Feed existing)
        {
            var feed = base.Convert(source, context, id, existing);

            // Only a plain Feed, not a subclass, is turned into a NuGetFeed that keeps name, URI,
            // credentials and id.
            if (feed.GetType() == typeof(Feed))
            {
                return new NuGetFeed(feed.Name, feed.FeedUri)
                {
                    Password = feed.Password,
                    Username = feed.Username
                }.WithId(feed.Id);
            }

            return feed;
        }
    }
}
