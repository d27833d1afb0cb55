/*
 * Synchronous wrappers over ISpacesCache. Each one calls the matching async lookup with
 * CancellationToken.None and turns it into a synchronous call through AsSync, so none of them can
 * be cancelled. Populate is the async counterpart and only warms the cache.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Spaces
{
    public static class SpacesCacheExtensionMethods
    {
        public static IReadOnlyList<Space> AllSpaces(this ISpacesCache spacesCache)
        {
            var allSpaces = spacesCache.AllSpaces(CancellationToken.None).AsSync();
            return allSpaces;
        }

        public static Space DefaultSpace(this ISpacesCache spacesCache)
        {
            var defaultSpace = spacesCache.DefaultSpace(CancellationToken.None).AsSync();
            return defaultSpace;
        }

        public static Space? GetSpace(this ISpacesCache spacesCache, SpaceId spaceId)
        {
            var space = spacesCache.GetSpace(spaceId, CancellationToken.None).AsSync();
            return space;
        }

        public static Space? GetSpace(this ISpacesCache spacesCache, SpaceSlug spaceSlug)
        {
            var space = spacesCache.GetSpace(spaceSlug, CancellationToken.None).AsSync();
            return space;
        }

        public static async Task Populate(this ISpacesCache spacesCache, CancellationToken cancellationToken)
        {
            // The result is thrown away; the call exists only so that a cache like SpacesCache
            // loads and stores its snapshot.
            _ = await spacesCache.AllSpaces(cancellationToken);
        }
    }
}
