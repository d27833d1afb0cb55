using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Records the text of every command a context runs inside a transaction against that context in
/// DbContextTracker, so the dump written when the pool runs low shows what each open transaction
/// has done. Commands outside a transaction are not tracked (their context is not tracked).
/// </summary>
public class DbContextTrackingDbCommandInterceptor : DbCommandInterceptor
{
    private readonly DbContextTracker dbContextTracker;

    public DbContextTrackingDbCommandInterceptor(DbContextTracker dbContextTracker)
    {
        this.dbContextTracker = dbContextTracker;
    }

    void Log(DbCommand command, CommandEventData eventData)
    {
        // The transaction interceptor tracks a context while it has a transaction.
        if (eventData.Context?.Database.CurrentTransaction is null)
            return;

        dbContextTracker.AddLogMessage(eventData.Context, command.CommandText);
    }

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result)
    {
        Log(command, eventData);
        return base.ReaderExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        Log(command, eventData);
        return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
    }

    public override InterceptionResult<int> NonQueryExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<int> result)
    {
        Log(command, eventData);
        return base.NonQueryExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Log(command, eventData);
        return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
    }

    public override InterceptionResult<object> ScalarExecuting(DbCommand command, CommandEventData eventData, InterceptionResult<object> result)
    {
        Log(command, eventData);
        return base.ScalarExecuting(command, eventData, result);
    }

    public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand command, CommandEventData eventData, InterceptionResult<object> result, CancellationToken cancellationToken = default)
    {
        Log(command, eventData);
        return base.ScalarExecutingAsync(command, eventData, result, cancellationToken);
    }
}
