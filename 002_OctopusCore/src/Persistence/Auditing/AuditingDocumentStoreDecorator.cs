/*
 * Wraps an inner document store and, after each add, update or remove, writes audit events to the
 * event store, while reads, queries and id allocation pass straight through. For each write the
 * inner store is called first, then ShouldStoreEvent filters out opted-out document types and
 * Health server tasks. Next the event contributor yields zero or more event builders, and each one
 * is given a JSON diff from ChangeDetails and stored against the document. Updates also read the
 * tracked change entry for the original value and let the change auditor skip the event. The With
 * methods rewrap the inner store's derived views with the same collaborators.
 */
using Octopus.Core.Auditing;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using Octopus.Data.Model;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Persistence.Auditing;

internal class AuditingDocumentStoreDecorator<TDocument, TKey> : IDocumentStore<TDocument, TKey>, IReadOnlyDocumentStore<TDocument, TKey> where TDocument : class, IId<TKey>
{
    readonly IDocumentStore<TDocument, TKey> inner;
    readonly IEventStore eventStore;
    readonly IContributeEvent<TDocument, TKey> eventContributor;
    readonly IQueryExecutorProvider queryExecutorProvider;
    readonly IDocumentChangeAuditor changeAuditor;
    readonly IDocumentDiffGenerator diffGenerator;
    readonly IChangesProvider changesProvider;

    public AuditingDocumentStoreDecorator(
        IDocumentStore<TDocument, TKey> inner,
        IEventStore eventStore,
        IContributeEvent<TDocument, TKey> eventContributor,
        IQueryExecutorProvider queryExecutorProvider,
        IDocumentChangeAuditor changeAuditor,
        IDocumentDiffGenerator diffGenerator,
        IChangesProvider changesProvider)
    {
        this.inner = inner;
        this.eventStore = eventStore;
        this.eventContributor = eventContributor;
        this.queryExecutorProvider = queryExecutorProvider;
        this.changeAuditor = changeAuditor;
        this.diffGenerator = diffGenerator;
        this.changesProvider = changesProvider;
    }

    /// <summary>
    /// The event is only built after inner.Add completes, so if that call throws, no event is
    /// written. Change details compare the document with itself, so both sides of the diff come
    /// from the same serialized object.
    /// </summary>
    public async Task Add(TDocument document, CancellationToken cancellationToken)
    {
        await inner.Add(document, cancellationToken);

        if (!ShouldStoreEvent(document)) return;

        // The contributor may yield several builders or none; each builder becomes a separate
        // stored event.
        await foreach (var eventBuilder in eventContributor.Created(document, cancellationToken))
        {
            eventBuilder.WithChangeDetails(ChangeDetails(document, document));
            await eventStore.StoreAsync<TDocument, TKey>(eventBuilder.ForModel(document), cancellationToken);
        }
    }

    public async Task<TDocument> GetAsync(TKey id, CancellationToken cancellationToken) => await inner.GetAsync(id, cancellationToken);

    public async Task<TDocument> GetOrNullAsync(TKey id, CancellationToken cancellationToken) => await inner.GetOrNullAsync(id, cancellationToken);

    public async Task<IReadOnlyList<TDocument>> TryGetManyAsync(IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken) => await inner.TryGetManyAsync(ids, cancellationToken);

    public TDocument Get(TKey id) => inner.Get(id);

    public TDocument GetOrNull(TKey id) => inner.GetOrNull(id);

    public IReadOnlyList<TDocument> TryGetMany(IReadOnlyCollection<TKey> ids) => inner.TryGetMany(ids);

    public async Task Update(TDocument document, CancellationToken cancellationToken)
    {
        await inner.Update(document, cancellationToken);

        if (!ShouldStoreEvent(document)) return;

        // The tracked entry is looked up by id after the inner update, and any entry whose state
        // is not Modified produces no event.
        var entry = changesProvider.GetEntry<TDocument, TKey>(document.Id);
        if (entry.State != ChangeEntryState.Modified) return;

        if (!changeAuditor.ShouldAuditChange(entry)) return;

        // The diff runs from the tracked original to the tracked current value, while the
        // contributor and ForModel receive the document that was passed in.
        var fromDocument = entry.GetOriginalValue();
        var toDocument = entry.CurrentValue;

        await foreach (var eventBuilder in eventContributor.Modified(fromDocument, document, cancellationToken))
            await eventStore.StoreAsync<TDocument, TKey>(eventBuilder.WithChangeDetails(ChangeDetails(fromDocument, toDocument)).ForModel(document), cancellationToken);
    }

    public async Task Remove(TDocument document, CancellationToken cancellationToken, bool enforceVetoRules = true)
    {
        // Removing first, with enforceVetoRules passed through, means a veto or failure in the
        // inner store ends the call before any event is built.
        await inner.Remove(document, cancellationToken, enforceVetoRules);

        if (!ShouldStoreEvent(document)) return;

        // Passing null as the target makes ChangeDetails diff the full document against an empty
        // JObject.
        await foreach (var eventBuilder in eventContributor.Deleted(document, cancellationToken))
            await eventStore.StoreAsync<TDocument, TKey>(eventBuilder.WithChangeDetails(ChangeDetails(document, null)).ForModel(document), cancellationToken);
    }

    public async ValueTask<TKey> AllocateId(CancellationToken cancellationToken) => await inner.AllocateId(cancellationToken);
    
    public IQueryable<TDocument> Query() => inner.Query();

    public IOctopusQueryExecutor GetQueryExecutor() => inner.GetQueryExecutor();
    
    public async Task<IOctopusQueryExecutor> GetQueryExecutorAsync(CancellationToken cancellationToken) => await inner.GetQueryExecutorAsync(cancellationToken);

    public IDocumentStore<TDocument, TKey> WithFullTableCache(string explanation = null, System.Func<TDocument, bool> predicate = null)
    {
        // Rewraps the cached view so writes through it are still audited; WithQueryContext and
        // WithoutScoping do the same with their views.
        return new AuditingDocumentStoreDecorator<TDocument, TKey>(inner.WithFullTableCache(explanation, predicate), eventStore, eventContributor, queryExecutorProvider, changeAuditor, diffGenerator, changesProvider);
    }

    public IDocumentStore<TDocument, TKey> WithQueryContext(IOctopusQueryContext context, string explanation = null)
    {
        return new AuditingDocumentStoreDecorator<TDocument, TKey>(inner.WithQueryContext(context, explanation), eventStore, eventContributor, queryExecutorProvider, changeAuditor, diffGenerator, changesProvider);
    }

    public IOctopusQueryContext GetQueryContext() => inner.GetQueryContext();

    public IDocumentStore<TDocument, TKey> WithoutScoping(string explanation = null)
    {
        return new AuditingDocumentStoreDecorator<TDocument, TKey>(inner.WithoutScoping(explanation), eventStore, eventContributor, queryExecutorProvider, changeAuditor, diffGenerator, changesProvider);
    }

    /// <summary>
    /// Returns the inner store's non-audited view directly, dropping this decorator, so writes
    /// through it store no events here.
    /// </summary>
    public IDocumentStore<TDocument, TKey> WithoutAuditing(string explanation = null) => inner.WithoutAuditing(explanation);
    
    /// <summary>
    /// Also returned without this wrapper.
    /// </summary>
    public IDocumentStore<TDocument, TKey> AsReadOnly() => inner.AsReadOnly();

    static bool ShouldStoreEvent(TDocument document)
    {
        // Reflection checks the generic document type, not the runtime type of the instance, for
        // the opt-out attribute, and it runs on every write.
        if (typeof(TDocument).GetCustomAttribute<SkipAutomaticAuditingAttribute>() != null) return false;
        // A server task whose Name equals exactly "Health" is never audited.
        if (document is ServerTask { Name: "Health" }) return false;
        return true;
    }

    /// <summary>
    /// Serializes both sides with the diff generator and returns its diff; a null target becomes an
    /// empty JObject, but fromDocument is always serialized as given.
    /// </summary>
    public ChangeDetails ChangeDetails(TDocument fromDocument, TDocument toDocument)
    {
        var fromObject = diffGenerator.SerializeDocument(fromDocument);
        var toObject = toDocument is not null ? diffGenerator.SerializeDocument(toDocument) : new JObject();
        return diffGenerator.GenerateDiff(fromObject, toObject);
    }
}
