/*
 * Wraps another IOctopusQueryExecutor and passes every call straight to it, except inserts and
 * updates. Before those, any document that implements ICanChangeSlug and has a null or empty Slug
 * is given a slug. The slug comes from a setter that the IDocumentSlugSetterFactory returns for
 * the document type and its key type. The write methods know only the document type, so the key
 * type is read from its Id property by reflection, and a closed generic SetSlugInternal is then
 * invoked. WithQueryContext and WithoutScoping wrap the inner executor's result in a new
 * decorator, so executors derived from this one keep assigning slugs.
 */
#nullable enable
using Octopus.Core.RelationalStorage;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Slugs.Providers;
using System.Threading.Tasks;
using System.Threading;

namespace Octopus.Core.Persistence.Database.SlugDecorators;

public class SlugQueryExecutorDecorator : IOctopusQueryExecutor
{
    /// <summary>
    /// Receives every read, write and delete. Apart from this executor and the factory, the class
    /// keeps no state of its own.
    /// </summary>
    private readonly IOctopusQueryExecutor inner;
    /// <summary>
    /// Supplies the slug setter for each document type in SetSlugInternal. The same factory is
    /// handed to every decorator created by WithQueryContext or WithoutScoping.
    /// </summary>
    private readonly IDocumentSlugSetterFactory documentSlugSetterFactory;

    public SlugQueryExecutorDecorator(
        IOctopusQueryExecutor inner,
        IDocumentSlugSetterFactory documentSlugSetterFactory)
    {
        this.inner = inner;
        this.documentSlugSetterFactory = documentSlugSetterFactory;
    }

    public IOctopusQueryContext QueryContext => inner.QueryContext;
    public OctopusDbContext DbContext => inner.DbContext;

    public TDocument? Load<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey> =>
        inner.Load<TDocument, TKey>(id);

    public async Task<TDocument?> LoadAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> => await inner.LoadAsync<TDocument, TKey>(id, cancellationToken);

    public List<TDocument> LoadMany<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey> =>
        inner.LoadMany<TDocument, TKey>(ids);

    public List<TDocument> LoadMany<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey> =>
        inner.LoadMany<TDocument, TKey>(ids);

    public async Task<List<TDocument>> LoadManyAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey> =>
        await inner.LoadManyAsync<TDocument, TKey>(ids, cancellationToken);

    public TDocument LoadRequired<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey> =>
        inner.LoadRequired<TDocument, TKey>(id);

    public async Task<TDocument> LoadRequiredAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> => await inner.LoadRequiredAsync<TDocument, TKey>(id, cancellationToken);

    public List<TDocument> LoadManyRequired<TDocument, TKey>(params TKey[] ids) where TDocument : class, IId<TKey> =>
        inner.LoadManyRequired<TDocument, TKey>(ids);

    public List<TDocument> LoadManyRequired<TDocument, TKey>(IEnumerable<TKey> ids) where TDocument : class, IId<TKey> =>
        inner.LoadManyRequired<TDocument, TKey>(ids);

    public async Task<List<TDocument>> LoadManyRequiredAsync<TDocument, TKey>(IEnumerable<TKey> ids, CancellationToken cancellationToken) where TDocument : class, IId<TKey> =>
        await inner.LoadManyRequiredAsync<TDocument, TKey>(ids, cancellationToken);

    public IQueryable<TRecord> Query<TRecord>() where TRecord : class, ICanBePersisted
        => inner.Query<TRecord>();

    public IQueryable<TDocument> QueryFromSql<TDocument>(FormattableString sql) where TDocument : class, ICanBePersisted
        => inner.QueryFromSql<TDocument>(sql);

    public void Insert<TDocument>(TDocument document) where TDocument : class, ICanBePersisted
    {
        // The slug is set before the inner insert so that it is part of the persisted document.
        // Swapping these two lines would store the document without it.
        SetSlug(document);
        inner.Insert(document);
    }

    public async Task InsertAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
    {
        await SetSlugAsync(document, cancellationToken);
        await inner.InsertAsync(document, cancellationToken);
    }

    public void InsertMany<TDocument>(IReadOnlyCollection<TDocument> documents) where TDocument : class, ICanBePersisted
    {
        // Every document gets its slug first, and then the whole collection goes to the inner
        // executor in one call. If any setter throws, nothing in the batch is inserted.
        foreach (var doc in documents)
            SetSlug(doc);
        inner.InsertMany(documents);
    }

    public async Task InsertManyAsync<TDocument>(IReadOnlyCollection<TDocument> documents, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
    {
        // Each slug is awaited in turn, so the setters for a batch run one after another, not
        // concurrently.
        foreach (var doc in documents)
            await SetSlugAsync(doc, cancellationToken);
        await inner.InsertManyAsync(documents, cancellationToken);
    }

    public void Update<TDocument>(TDocument document) where TDocument : class, ICanBePersisted
    {
        // Updates also fill in a missing slug, so a document saved without one gains it on its
        // next update. A document that already has a slug keeps it.
        SetSlug(document);
        inner.Update(document);
    }

    public async Task UpdateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, ICanBePersisted
    {
        await SetSlugAsync(document, cancellationToken);
        inner.Update(document);
    }

    public void Delete<TDocument, TKey>(TKey id) where TDocument : class, IId<TKey> =>
        inner.Delete<TDocument, TKey>(id);

    public void Delete<TDocument>(TDocument document) where TDocument : class, ICanBePersisted =>
        inner.Delete(document);

    public async Task DeleteAsync<TDocument, TKey>(TKey id, CancellationToken cancellationToken) where TDocument : class, IId<TKey> =>
        await inner.DeleteAsync<TDocument, TKey>(id, cancellationToken);

    public TKey AllocateId<TDocument, TKey>() where TDocument : class, IId<TKey> =>
        inner.AllocateId<TDocument, TKey>();

    public async ValueTask<TKey> AllocateIdAsync<TDocument, TKey>(CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> => await inner.AllocateIdAsync<TDocument, TKey>(cancellationToken);

    public async Task<TDocument> GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(TDocument document, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> => await inner.GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(document, cancellationToken);

    public TDocument GetUnmodifiedOriginalDocument<TDocument, TKey>(TDocument document)
        where TDocument : class, IId<TKey> =>
        inner.GetUnmodifiedOriginalDocument<TDocument, TKey>(document);

    public IOctopusQueryExecutor WithQueryContext(IOctopusQueryContext queryContext)
    {
        // Re-wrapping keeps slug assignment on the scoped executor. Returning the inner result
        // directly would drop this decorator from the chain.
        return new SlugQueryExecutorDecorator(inner.WithQueryContext(queryContext), documentSlugSetterFactory);
    }

    public IOctopusQueryExecutor WithoutScoping(string? explanation = null)
    {
        // Without scoping, documents still pass through slug assignment, because the unscoped
        // executor is wrapped in the same way.
        return new SlugQueryExecutorDecorator(inner.WithoutScoping(explanation), documentSlugSetterFactory);
    }

    public IAccessChecker<TDocument> GetAccessChecker<TDocument>() where TDocument : class =>
        inner.GetAccessChecker<TDocument>();

    /// <summary>
    /// Runs the async path through AsSync with CancellationToken.None, so sync and async writes
    /// follow one slug rule.
    /// </summary>
    void SetSlug<TDocument>(TDocument document) => SetSlugAsync(document, CancellationToken.None).AsSync();

    private async Task SetSlugAsync<TDocument>(TDocument document, CancellationToken cancellationToken)
    {
        // Documents that don't implement ICanChangeSlug, or that already have a non-empty slug,
        // pass through untouched.
        if (document is ICanChangeSlug canChangeSlug && string.IsNullOrEmpty(canChangeSlug.Slug))
        {
            // TDocument is constrained here only to ICanBePersisted, so TKey is unknown and is
            // taken from the Id property of the static type TDocument. For a document whose Id is
            // a string, this yields SetSlugInternal<TDocument, string>. The property must exist
            // and TDocument must satisfy IId of its type, or the lookup or MakeGenericMethod
            // throws.
            var idType = typeof(TDocument).GetProperty("Id")!.PropertyType;
            // Invoke returns the Task created by the generic method, which is cast and awaited.
            // SetSlugInternal is async, so failures in the setter arrive through that task.
            await (Task)typeof(SlugQueryExecutorDecorator).GetMethod(nameof(SetSlugInternal), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(typeof(TDocument), idType)
                .Invoke(this, new object[] { document, cancellationToken })!;
        }
    }

    private async Task SetSlugInternal<TDocument, TKey>(TDocument document, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        // The factory picks the setter for this document type and key type. The
        // ThisShouldNeverHappen call after it is reached only for documents that arrived with an
        // empty slug.
        await documentSlugSetterFactory.Get<TDocument, TKey>().SetSlug(document, cancellationToken);
        ThisShouldNeverHappen.Since("2024-08-13").But("A slug has been assigned from a decorator");
    }
}
