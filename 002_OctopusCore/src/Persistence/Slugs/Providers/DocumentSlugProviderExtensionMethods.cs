/*
 * Gives slug providers a blocking SetSlug that runs the async overload with no cancellation token
 * and waits for it to finish.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Persistence.Slugs.Providers;

public static class DocumentSlugProviderExtensionMethods
{
    public static void SetSlug<TDocument>(this IDocumentSlugProvider<TDocument> slugProvider, TDocument document)
    {
        slugProvider.SetSlug(document, CancellationToken.None).AsSync();
    }
}
