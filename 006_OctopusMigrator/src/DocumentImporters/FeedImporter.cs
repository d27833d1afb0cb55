/*
 * Imports package feeds without an owner, matching them by id. After the base conversion, an
 * object whose exact type is the base Feed class is rebuilt as a NuGetFeed with the same space,
 * id, name, slug, URI and credentials; subclasses are returned as converted.
 */
using System;
using CalvaDor.MessageContracts.Features.Feeds;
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

            // An exact type test rather than "is", so derived feed types are not rebuilt.
            if (feed.GetType() == typeof(Feed))
            {
                // The cast assumes the base Feed implements IFeedWithUri; the username and
                // password are then copied so the credentials are not lost.
                var nuGetFeed = new NuGetFeed(feed.SpaceId, feed.Id.ToFeedId(), feed.Name, feed.Slug, ((IFeedWithUri)feed).FeedUri);
                nuGetFeed.ChangePassword(feed.Password);
                nuGetFeed.ChangeUsername(feed.Username);
                return nuGetFeed;
            }

            return feed;
        }
    }
}
