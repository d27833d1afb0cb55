/*
 * Replaces Entity Framework's own start of a transaction with one begun through
 * BeginTransactionWithRetry on the SQL Server connection. It passes EF's isolation level, EF's
 * transaction id as the transaction name, and the logger. The sync and async starting hooks both
 * suppress EF's default and hand back that transaction.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Octopus.Core.Persistence;
using Serilog;

namespace Octopus.Core.RelationalStorage;

//This interceptor can be used as a temporary work around for https://github.com/dotnet/efcore/issues/37600
//But use with caution (i.e. in a transaction)
public class BeginNamedTransactionWithRetryInterceptor : DbTransactionInterceptor
{
    readonly ILogger logger;

    public BeginNamedTransactionWithRetryInterceptor(ILogger logger)
    {
        this.logger = logger;
    }

    InterceptionResult<DbTransaction> SuppressWithResult(DbConnection connection, TransactionStartingEventData eventData)
    {
        // The cast throws if the connection is not a SqlConnection. The "N" format writes the
        // transaction id as 32 hex digits without hyphens.
        var transaction = ((SqlConnection)connection).BeginTransactionWithRetry(eventData.IsolationLevel, eventData.TransactionId.ToString("N"), logger);
        return InterceptionResult<DbTransaction>.SuppressWithResult(transaction);
    }
    
    public override InterceptionResult<DbTransaction> TransactionStarting(DbConnection connection, TransactionStartingEventData eventData,  InterceptionResult<DbTransaction> result)
    {
        return this.SuppressWithResult(connection, eventData);
    }

    public override async ValueTask<InterceptionResult<DbTransaction>> TransactionStartingAsync(DbConnection connection, TransactionStartingEventData eventData,  InterceptionResult<DbTransaction> result, CancellationToken cancellationToken = default)
    {
        // The retry call is synchronous, so the async hook finishes at once and runs it on the
        // calling thread.
        await Task.CompletedTask;
        return this.SuppressWithResult(connection, eventData);
    }
}
