/*
 * Persists configuration documents directly to the relational store, with a synchronous and an
 * asynchronous form of each operation. Each call runs in its own read-committed transaction. Reads
 * load by id without committing, and creates and deletes write and then commit. Updates load the
 * stored row, copy the incoming values onto it and record a Modified event in the same
 * transaction, so the change and its event are committed together. Calls share only the injected
 * store, event store and logger.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Storage.Configuration;
using Serilog;

namespace Octopus.Core.Repositories;

public class RawConfigurationStore : IConfigurationStore
{
    readonly ILogger logger;
    readonly IRawRelationalStore store;
    readonly IRawEventStore eventStore;

    public RawConfigurationStore(ILogger logger, IRawRelationalStore store, IRawEventStore eventStore)
    {
        this.logger = logger;
        this.store = store;
        this.eventStore = eventStore;
    }

    public TDocument? Get<TDocument>(string id) where TDocument : class, IConfigurationDocument
    {
        // Reads never call Commit; the transaction is only disposed when the method returns.
        using var tx = store.BeginTransaction(nameof(RawConfigurationStore) + ".Get", IsolationLevel.ReadCommitted);
        return tx.Load<TDocument>(id);
    }

    public async Task<TDocument?> GetAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        using var transaction = await store.BeginTransactionAsync(nameof(RawConfigurationStore) + ".GetAsync", cancellationToken, IsolationLevel.ReadCommitted);
        return await transaction.LoadAsync<TDocument>(id, cancellationToken);
    }

    public void Create<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        using var tx = store.BeginTransaction(nameof(RawConfigurationStore) + ".Create", IsolationLevel.ReadCommitted);

        logger.Information("Creating config for {DocumentName}, with id {DocumentId}", typeof(TDocument).Name, document.Id);

        tx.Insert(document);

        tx.Commit();
    }

    public async Task CreateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        using var transaction = await store.BeginTransactionAsync(nameof(RawConfigurationStore) + ".CreateAsync", cancellationToken, IsolationLevel.ReadCommitted);

        logger.Information("Creating config for {DocumentName}, {Id}", typeof(TDocument).Name, document.Id);

        await transaction.InsertAsync(document, cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    public void Delete<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        using var tx = store.BeginTransaction(nameof(RawConfigurationStore) + ".Delete", IsolationLevel.ReadCommitted);

        tx.Delete(document);
        tx.Commit();
    }

    public async Task DeleteAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        using var transaction = await store.BeginTransactionAsync(nameof(RawConfigurationStore) + ".DeleteAsync", cancellationToken, IsolationLevel.ReadCommitted);

        // The delete itself is issued synchronously; only the commit is awaited.
        transaction.Delete(document);
        await transaction.CommitAsync(cancellationToken);
    }

    public void Update<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        using var tx = store.BeginTransaction(nameof(RawConfigurationStore) + ".Update", IsolationLevel.ReadCommitted);

        // A document type that does not implement IMayHaveSpace yields a null space id for the
        // event.
        var mayHaveSpace = document as IMayHaveSpace;
        logger.Information("Updating config for {DocumentName}, with id {DocumentId}", typeof(TDocument).Name, document.Id);

        // Every occurrence of "Configuration" is removed from the type name before the suffix is
        // appended. For example, SmtpConfiguration becomes "Smtp" plus " Configuration was
        // changed.", giving "Smtp Configuration was changed."
        var eventBuilder = Event
            .Build(EventCategory.Modified, mayHaveSpace?.SpaceId)
            .Append(typeof(TDocument).Name.Replace("Configuration", string.Empty) + " Configuration was changed.");

        // The stored copy is loaded and changed in place; the incoming document object itself is
        // not attached to the context.
        var currentDocument = tx.LoadRequired<TDocument>(document.Id);

        // SetValues copies the incoming document's property values onto the tracked stored entity,
        // so the context records them as changes to that row. Navigation properties are not
        // copied.
        tx.DbContext.Entry(currentDocument).CurrentValues.SetValues(document);

        // The event is built from the updated stored copy and written through the same
        // transaction, so the single Commit below persists both the change and its record.
        eventStore.Store(tx, eventBuilder.ForModel(currentDocument));

        tx.Commit();
    }

    /// <summary>
    /// Follows the same load, copy, event and commit steps as Update, using the asynchronous load
    /// and event store calls.
    /// </summary>
    public async Task UpdateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        using var transaction = await store.BeginTransactionAsync(nameof(RawConfigurationStore) + ".UpdateAsync", cancellationToken, IsolationLevel.ReadCommitted);

        var mayHaveSpace = document as IMayHaveSpace;
        logger.Information("Updating config for {DocumentName}, with id {Id}", typeof(TDocument).Name, document.Id);

        var eventBuilder = Event
            .Build(EventCategory.Modified, mayHaveSpace?.SpaceId)
            .Append(typeof(TDocument).Name.Replace("Configuration", string.Empty) + " Configuration was changed.");

        var currentDocument = await transaction.LoadRequiredAsync<TDocument>(document.Id, cancellationToken);

        transaction.DbContext.Entry(currentDocument).CurrentValues.SetValues(document);

        await eventStore.StoreAsync(transaction, eventBuilder.ForModel(currentDocument), cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }
}
