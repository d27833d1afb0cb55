/*
 * Fills in a missing slug on any document that implements ICanChangeSlug, generating it from the
 * document's Name through SlugGenerator with a predicate that returns false for every input; other
 * documents are left unchanged.
 */
using Octopus.Core.Model;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Cli;

public class MigratorMockDocumentSlugSetter<TDocument, TKey> : IDocumentSlugSetter<TDocument, TKey> where TDocument : class
{
    public async Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        if (document is ICanChangeSlug slugChanger && string.IsNullOrEmpty(slugChanger.Slug))
            slugChanger.ChangeSlug(SlugGenerator.GenerateSlug(slugChanger.Name, _ => false));
    }
}
