/*
 * Routes each document store call either to a Git-backed store or to the database store. An
 * identifier that implements IGitId goes to a store built for its path and Git ref. Everything
 * else goes to the store indexed as Database, and so do queries, id allocation and bulk reads.
 * Configuration calls such as WithoutAuditing do not touch a store: they return a new router
 * carrying one more queued function. Each routed call replays the queued functions in order on the
 * chosen store before using it.
 */
using System.Collections.Immutable;
using System.Reflection;
using Autofac.Features.Indexed;
using Octopus.Core.Model;
using Octopus.Core.Model.Git;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Git;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public class DocumentStore<TDocument, TKey> : IDocumentStore<TDocument, TKey>
    where TDocument : class, IId<TKey>
{
    /// <summary>
    /// A keyed lookup of concrete stores; this class only ever reads the Database key.
    /// </summary>
    readonly IIndex<string, IDocumentStore<TDocument, TKey>> documentStoreFactory;
    /// <summary>
    /// Lazy, so the Git factory is created only when a Git identifier first reaches ChooseStrategy.
    /// </summary>
    readonly Lazy<IGitDocumentStoreFactory<TDocument, TKey>> gitDocumentStoreFactory;
    /// <summary>
    /// Read once per instance from the attribute on the document type; it decides whether Git
    /// identifiers are accepted.
    /// </summary>
    readonly bool documentCanBeVersionControlled = typeof(TDocument).GetCustomAttribute<CanBeVersionControlledAttribute>() != null;

    /// <summary>
    /// Immutable, so a router returned by QueueMutation shares nothing changeable with the router
    /// it came from.
    /// </summary>
    readonly ImmutableArray<Func<IDocumentStore<TDocument, TKey>, IDocumentStore<TDocument, TKey>>> queuedMutations;

    // ReSharper disable once UnusedMember.Global - Autofac needs this constructor
    public DocumentStore(IIndex<string, IDocumentStore<TDocument, TKey>> documentStoreFactory, Lazy<IGitDocumentStoreFactory<TDocument, TKey>> gitDocumentStoreFactory)
        : this(documentStoreFactory, gitDocumentStoreFactory, [])
    {
    }

    DocumentStore(IIndex<string, IDocumentStore<TDocument, TKey>> documentStoreFactory, Lazy<IGitDocumentStoreFactory<TDocument, TKey>> gitDocumentStoreFactory,
        ImmutableArray<Func<IDocumentStore<TDocument, TKey>, IDocumentStore<TDocument, TKey>>> mutations)
    {
        this.documentStoreFactory = documentStoreFactory;
        this.gitDocumentStoreFactory = gitDocumentStoreFactory;
        queuedMutations = mutations;
    }

    /// <summary>
    /// Returns a new router instead of changing this one. For example,
    /// store.WithoutAuditing().AsReadOnly() yields a router whose list holds two more functions
    /// than store's own, while store keeps its list unchanged.
    /// </summary>
    protected IDocumentStore<TDocument, TKey> QueueMutation(Func<IDocumentStore<TDocument, TKey>, IDocumentStore<TDocument, TKey>> mutation)
    {
        return new DocumentStore<TDocument, TKey>(documentStoreFactory, gitDocumentStoreFactory, queuedMutations.Add(mutation));
    }

    /// <summary>
    /// Applies the functions in the order they were queued, and each one receives the store
    /// returned by the previous one.
    /// </summary>
    IDocumentStore<TDocument, TKey> ApplyMutations(IDocumentStore<TDocument, TKey> documentStore)
    {
        foreach (var mutation in queuedMutations) documentStore = mutation.Invoke(documentStore);

        return documentStore;
    }

    IDocumentStore<TDocument, TKey> ChooseStrategy(TDocument document) => ChooseStrategy(document.Id);

    /// <summary>
    /// A non-Git id, such as a plain string id, falls through to the database store.
    /// </summary>
    IDocumentStore<TDocument, TKey> ChooseStrategy(TKey id)
    {
        if (id is IGitId gitId)
        {
            // Fails before any Git store is built when the document type lacks the version control
            // attribute.
            if (!documentCanBeVersionControlled)
                throw new InvalidOperationException("A Git identifier cannot be used for a document that cannot be version controlled.");

            var pathWithGitRef = gitId.ToPathWithGitRef();
            return ApplyMutations(gitDocumentStoreFactory.Value.For(pathWithGitRef));
        }

        return ApplyMutations(documentStoreFactory["Database"]);
    }

    IDocumentStore<TDocument, TKey> ChooseDatabase() => ApplyMutations(documentStoreFactory["Database"]);

    public async Task Add(TDocument document, CancellationToken cancellationToken)
        => await ChooseStrategy(document).Add(document, cancellationToken);

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken)
        => await ChooseStrategy(id).GetAsync(id, cancellationToken);

    public async Task<TDocument?> GetOrNullAsync(TKey id, CancellationToken cancellationToken)
        => await ChooseStrategy(id).GetOrNullAsync(id, cancellationToken);

    public TDocument Get(TKey id) => ChooseStrategy(id).Get(id);

    public TDocument? GetOrNull(TKey id) => ChooseStrategy(id).GetOrNull(id);

    /// <summary>
    /// Always uses the database, even for version-controlled types, because there is no id to
    /// choose by.
    /// </summary>
    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken) => await ChooseDatabase().AllocateId(cancellationToken);

    /// <summary>
    /// Bulk reads skip the per-id choice, so Git ids passed here still go to the database store.
    /// </summary>
    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken)
        => await ChooseDatabase().TryGetManyAsync(ids, cancellationToken);

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids)
        => ChooseDatabase().TryGetMany(ids);

    public async Task Update(TDocument document, CancellationToken cancellationToken)
        => await ChooseStrategy(document).Update(document, cancellationToken);

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
        => await ChooseStrategy(document).Remove(document, cancellationToken, enforceVetoRules);

    public IQueryable<TDocument> Query() => ChooseDatabase().Query();

    public IOctopusQueryExecutor GetQueryExecutor() => ChooseDatabase().GetQueryExecutor();

    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken)
        => await ChooseDatabase().GetQueryExecutorAsync(cancellationToken);

    public IDocumentStore<TDocument, TKey> WithFullTableCache(string? explanation = null, Func<TDocument, bool>? predicate = null)
        => QueueMutation(ds => ds.WithFullTableCache(explanation, predicate));

    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string? explanation = null)
        => QueueMutation(ds => ds.WithQueryContext(context, explanation));

    public IOctopusQueryContext GetQueryContext() => ChooseDatabase().GetQueryContext();

    public IDocumentStore<TDocument, TKey> WithoutScoping(string? explanation = null)
        => QueueMutation(ds => ds.WithoutScoping(explanation));

    public IDocumentStore<TDocument, TKey> WithoutAuditing(string? explanation = null)
        => QueueMutation(ds => ds.WithoutAuditing(explanation));

    public IDocumentStore<TDocument, TKey> AsReadOnly()
        => QueueMutation(ds => ds.AsReadOnly());
}
