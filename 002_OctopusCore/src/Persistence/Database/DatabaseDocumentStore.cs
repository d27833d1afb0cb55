/*
 * Implements a generic document store by handing each load, insert, update, delete, id allocation
 * and query to an IOctopusQueryExecutor from queryExecutorProvider, in both synchronous and
 * asynchronous forms. Writes add two steps: Add assigns an id to documents that lack one, and Add
 * and Update stamp IHaveLastModified documents with the clock's UTC time before the executor sees
 * them. Get and GetAsync turn a missing row into an EntityNotFoundException tagged with the
 * document type and id. The OrNull variants return null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Security;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using Octopus.Data.Model;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Persistence.Database;

public class DatabaseDocumentStore<TDocument, TKey>(
    IQueryExecutorProvider queryExecutorProvider,
    IClock clock,
    ILogger logger,
    IOctopusQueryContext context)
    : DatabasePermissionsDocumentStore<TDocument, TKey>(queryExecutorProvider, clock, logger, context), IDocumentStore<TDocument, TKey>
    where TDocument : class, IId<TKey>
{
    /// <summary>
    /// The id is allocated and the timestamp set before InsertAsync, so the inserted row carries
    /// both.
    /// </summary>
    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        CreateIdForDocument(document, queryExecutor);

        if (document is IHaveLastModified l)
            l.BumpLastModified(clock.GetUtcTime());

        await queryExecutor.InsertAsync(document, cancellationToken);
    }

    /// <summary>
    /// A null load result is turned into EntityNotFoundException with the requested id attached as
    /// "Id".
    /// </summary>
    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        => await (await queryExecutorProvider.GetAsync(cancellationToken)).LoadAsync<TDocument, TKey>(id, cancellationToken) ?? throw new EntityNotFoundException().WithEntityType<TDocument>().WithData("Id", id);

    public TDocument Get(TKey id)
        => queryExecutorProvider.Get().Load<TDocument, TKey>(id) ?? throw new EntityNotFoundException().WithEntityType<TDocument>().WithData("Id", id);

    public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        => await (await queryExecutorProvider.GetAsync(cancellationToken)).LoadAsync<TDocument, TKey>(id, cancellationToken);

    public TDocument? GetOrNull(TKey id)
        => queryExecutorProvider.Get().Load<TDocument, TKey>(id);

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
        => await (await queryExecutorProvider.GetAsync(cancellationToken)).LoadManyAsync<TDocument, TKey>(ids, cancellationToken);

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
        => queryExecutorProvider.Get().LoadMany<TDocument, TKey>(ids);

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        // The timestamp is set before the snapshot guard and before the document reaches the
        // executor's Update.
        if (document is IHaveLastModified h)
            h.BumpLastModified(clock.GetUtcTime());

        var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
        DocumentStoreExtensions.GuardAgainstSnapshotModifications<TDocument, TKey>(document);
        queryExecutor.Update(document);
    }

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
        => (await queryExecutorProvider.GetAsync(cancellationToken)).Delete(document);

    /// <summary>
    /// Uses the synchronous provider call to obtain the executor, then allocates the id
    /// asynchronously.
    /// </summary>
    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken)
        => await queryExecutorProvider.Get().AllocateIdAsync<TDocument, TKey>(cancellationToken);

    public TKey AllocateId()
        => queryExecutorProvider.Get().AllocateId<TDocument, TKey>();

    /// <summary>
    /// Returns the executor's IQueryable, so no query runs until it is enumerated.
    /// </summary>
    public IQueryable<TDocument> Query()
        => queryExecutorProvider.Get().Query<TDocument>();

    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null)
        => this;

    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        => await queryExecutorProvider.GetAsync(cancellationToken);

    public IDocumentStore<TDocument, TKey> AsReadOnly()
        => this;

    public IOctopusQueryExecutor GetQueryExecutor()
        => queryExecutorProvider.Get();

    /// <summary>
    /// Documents that already have an Id keep it. Otherwise the executor allocates one, it is
    /// converted to TKey through AmazingConverter, and WithId assigns it to the document.
    /// </summary>
    static void CreateIdForDocument(TDocument document, IOctopusQueryExecutor queryExecutor)
    {
        if (document.Id != null) return;

        var id = AmazingConverter.Convert<TKey>(queryExecutor.AllocateId<TDocument, TKey>());
        document.WithId(id);
    }

}
