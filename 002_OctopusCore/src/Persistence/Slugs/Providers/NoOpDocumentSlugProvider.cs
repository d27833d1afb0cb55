using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Slugs.Providers;

/// <summary>
/// Used when slugs should be ignored
/// </summary>
/// <typeparam name="T"></typeparam>
public class NoOpDocumentSlugProvider<T> : IDocumentSlugProvider<T>
{
    /// <summary>
    /// Never asks for a slug, so slug assignment is skipped for this type.
    /// </summary>
    public bool ShouldSetSlug(T document)
    {
        return false;
    }

    public async Task SetSlug(T document, CancellationToken cancellationToken)
    {
        // Completes at once and leaves the document unchanged.
        await Task.CompletedTask;
    }
}
