/*
 * Reads every document of one type for an entity at a given Git ref. Each method turns the entity
 * id and ref into a path, so only project and platform hub connection ids are accepted. It then
 * gets a store for that path from the factory, makes it read-only with a full table cache, and
 * materializes the whole query into a list, with no filtering or paging.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Persistence.Git;

public class ReadOnlyGitDocumentQuery<TDocument, TKey> : IReadOnlyGitDocumentQuery<TDocument, TKey>
    where TDocument : class, IId<TKey>
{
    readonly IGitDocumentStoreFactory<TDocument, TKey> gitDocumentStoreFactory;

    public ReadOnlyGitDocumentQuery(IGitDocumentStoreFactory<TDocument, TKey> gitDocumentStoreFactory)
    {
        this.gitDocumentStoreFactory = gitDocumentStoreFactory;
    }

    public async Task<IReadOnlyList<TDocument>> QueryAsync(TinyTypes.TinyType<string> entityId, GitRef gitRef,
        CancellationToken cancellationToken)
    {
        // The async form of Query; the cancellation token only reaches the final list
        // materialization.
        var data = await gitDocumentStoreFactory.For(entityId.ToPathWithGitRef(gitRef), false)
            .AsReadOnly()
            .WithFullTableCache()
            .Query()
            .ToListAsync(cancellationToken);

        return data;
    }

    public IReadOnlyList<TDocument> Query(TinyTypes.TinyType<string> entityId, GitRef gitRef)
    {
        var data = gitDocumentStoreFactory.For(entityId.ToPathWithGitRef(gitRef), false)
            .AsReadOnly()
            .WithFullTableCache()
            .Query()
            .ToList();

        return data;
    }

    public IReadOnlyList<TDocument> QueryAsUserWithAllPermissions(TinyTypes.TinyType<string> entityId, GitRef gitRef)
    {
        // Differs from Query only in passing true instead of false as the factory's second
        // argument.
        var data = gitDocumentStoreFactory.For(entityId.ToPathWithGitRef(gitRef), true)
            .AsReadOnly()
            .WithFullTableCache()
            .Query()
            .ToList();

        return data;
    }
}
