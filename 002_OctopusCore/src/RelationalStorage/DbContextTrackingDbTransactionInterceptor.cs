/*
 * Feeds the DbContextTracker from EF Core transaction events. A context is tracked when a
 * transaction is started or an existing one is used, and untracked when that transaction is
 * committed, rolled back or fails. Each override updates the tracker first and then returns
 * whatever the base implementation returns. The sync and async variants do the same work, and the
 * tracker calls themselves are synchronous.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Octopus.Core.RelationalStorage;

public class DbContextTrackingDbTransactionInterceptor : DbTransactionInterceptor
{
    private readonly DbContextTracker dbContextTracker;

    public DbContextTrackingDbTransactionInterceptor(DbContextTracker dbContextTracker)
    {
        this.dbContextTracker = dbContextTracker;
    }

    void Track(TransactionEventData eventData)
    {
        this.dbContextTracker.Track(eventData.Context);
    }

    void Untrack(TransactionEventData eventData)
    {
        this.dbContextTracker.Untrack(eventData.Context);
    }

    /// <summary>
    /// EF raises the Used event when a context adopts a transaction supplied from outside, so such
    /// contexts are counted too.
    /// </summary>
    public override DbTransaction? TransactionUsed(DbConnection connection, TransactionEventData eventData, DbTransaction? result)
    {
        Track(eventData);
        return base.TransactionUsed(connection, eventData, result);
    }

    public override async ValueTask<DbTransaction?> TransactionUsedAsync(DbConnection connection,
        TransactionEventData eventData,
        DbTransaction? result, 
        CancellationToken cancellationToken = new CancellationToken())
    {
        Track(eventData);
        return await base.TransactionUsedAsync(connection, eventData, result, cancellationToken);
    }

    /// <summary>
    /// Tracking happens after the transaction has begun, so the high-transaction check in Track
    /// counts this context as well.
    /// </summary>
    public override DbTransaction? TransactionStarted(DbConnection connection, TransactionEndEventData eventData, DbTransaction? result)
    {
        Track(eventData);
        return base.TransactionStarted(connection, eventData, result);
    }

    public override async ValueTask<DbTransaction?> TransactionStartedAsync(DbConnection connection,
        TransactionEndEventData eventData,
        DbTransaction? result, 
        CancellationToken cancellationToken = new CancellationToken())
    {
        Track(eventData);
        return await base.TransactionStartedAsync(connection, eventData, result, cancellationToken);
    }

    /// <summary>
    /// Untracking also discards the context's collected log messages.
    /// </summary>
    public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
    {
        Untrack(eventData);
        base.TransactionCommitted(transaction, eventData);
    }

    public override async Task TransactionCommittedAsync(DbTransaction transaction,
        TransactionEndEventData eventData,
        CancellationToken cancellationToken = new CancellationToken())
    {
        Untrack(eventData);
        await base.TransactionCommittedAsync(transaction, eventData, cancellationToken);
    }

    public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
    {
        Untrack(eventData);
        base.TransactionRolledBack(transaction, eventData);
    }

    public override async Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData,
        CancellationToken cancellationToken = new CancellationToken())
    {
        Untrack(eventData);
        await base.TransactionRolledBackAsync(transaction, eventData, cancellationToken);
    }

    /// <summary>
    /// A failed transaction is untracked as well, so a failed commit or rollback does not leave the
    /// context counted as active.
    /// </summary>
    public override void TransactionFailed(DbTransaction transaction, TransactionErrorEventData eventData)
    {
        Untrack(eventData);
        base.TransactionFailed(transaction, eventData);
    }

    public override async Task TransactionFailedAsync(DbTransaction transaction, TransactionErrorEventData eventData,
        CancellationToken cancellationToken = new CancellationToken())
    {
        Untrack(eventData);
        await base.TransactionFailedAsync(transaction, eventData, cancellationToken);
    }
}
