/*
 * Assigns a slug generated from the name to any document that implements ICanChangeSlug and has a
 * null or empty slug. ShouldSetSlug and SetSlug apply the same test, so SetSlug leaves all other
 * documents untouched.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Cli;

public class MigratorMockDocumentSlugProvider<TDocument> : IDocumentSlugProvider<TDocument> where TDocument : class
{
    public bool ShouldSetSlug(TDocument document)
        => document is ICanChangeSlug canChangeSlug && string.IsNullOrEmpty(canChangeSlug.Slug);

    public async Task SetSlug(TDocument document, CancellationToken cancellationToken)
    {
        // Awaits an already completed task, so the method runs synchronously and does no real
        // asynchronous work.
        await Task.CompletedTask;

        if (document is ICanChangeSlug canChangeSlug && string.IsNullOrEmpty(canChangeSlug.Slug))
        {
            canChangeSlug.ChangeSlug(
                SlugGenerator.GenerateSlug(canChangeSlug.Name, _ => false));
        }
    }
}
