/*
 * Builds the standard link collection shared by every feed resource from the feed's space and id;
 * each type-specific mapper calls it.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds.Mapping
{
    public class FeedLinksMapper
    {
        /// <summary>
        /// Assigns a new collection to target.Links rather than adding to it, so any links set
        /// before the call are lost; callers that need extra links add them afterwards.
        /// </summary>
        public static void MapLinks(Feed source, FeedResource target)
        {
            var feedTemplate = Routes.Route.Api.ForSpace(source.SpaceId).Feeds;

            // Self and Packages are fully resolved without encoding the feedId value, while the
            // other entries use ResolvePartial with only feedId supplied; the Search route serves
            // both Packages and SearchTemplate.
            target.Links = LinkCollection
                            .Self(UrlTemplate.Resolve(feedTemplate.Get, new { feedId = source.Id }, encodeValues: false))
                            .Add("SearchPackagesTemplate", UrlTemplate.ResolvePartial(feedTemplate.SearchPackages, new { feedId = source.Id }))
                            .Add("SearchPackageVersionsTemplate", UrlTemplate.ResolvePartial(feedTemplate.SearchPackageVersions, new { feedId = source.Id }))
                            .Add("BuiltInStatus", UrlTemplate.ResolvePartial(feedTemplate.BuiltInStatus, new { feedId = source.Id }))
                            .Add("Packages", UrlTemplate.Resolve(feedTemplate.Search, new { feedId = source.Id }, encodeValues: false))
                            .Add("SearchTemplate", UrlTemplate.ResolvePartial(feedTemplate.Search, new { feedId = source.Id }))
                            .Add("VersionsTemplate", UrlTemplate.ResolvePartial(feedTemplate.Versions, new { feedId = source.Id }))
                            .Add("NotesTemplate", UrlTemplate.ResolvePartial(feedTemplate.Notes, new { feedId = source.Id }));
        }
    }
}
