/*
 * Reads and deletes rows of the Event table for retention. FetchRecords streams the oldest events
 * older than a cutoff in a read-uncommitted transaction. DeleteRecords removes events by AutoId in
 * its own committed transaction, and IsSqlCommandTimeout lets callers recognise SQL command
 * timeouts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.EventRetention
{
    public class EventRetentionStore : IEventRetentionStore
    {
        readonly IRawRelationalStore store;

        public EventRetentionStore(IRawRelationalStore store)
        {
            this.store = store;
        }

        public bool IsSqlCommandTimeout(Exception exception)
        {
            return exception.IsSqlCommandTimeout();
        }

        public async IAsyncEnumerable<ArchivableEvent> FetchRecords(int batchSize, DateTime beforeDate, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The transaction lives as long as the enumeration and is disposed when the caller
            // finishes or abandons the async iteration; read uncommitted may return rows from
            // writes not yet committed.
            using var transaction = await store.BeginTransactionAsync($"{GetType()}.{nameof(FetchRecords)}", cancellationToken, IsolationLevel.ReadUncommitted);

            await foreach (var eventRecord in transaction.Query<ArchivableEvent>().AsNoTracking().Where(e => e.Occurred < beforeDate).OrderBy(e => e.Occurred).Take(batchSize).AsAsyncEnumerable(cancellationToken))
            {
                yield return eventRecord;
            }

            // No need to mutate anything so commit isn't needed
        }

        public async Task<int> DeleteRecords(IEnumerable<long> eventAutoIds, CancellationToken cancellationToken)
        {
            const string sql = "DELETE FROM [Event] WHERE [AutoId] IN @ids";
            var parameters = new CommandParameterValues { { "ids", eventAutoIds } };

            using var transaction = await store.BeginTransactionAsync($"{GetType()}.{nameof(DeleteRecords)}", cancellationToken, IsolationLevel.ReadCommitted);
            // The count is the number of rows deleted, so ids already gone are not counted; if
            // anything throws before the commit, the transaction is disposed uncommitted.
            var count = await transaction.DbContext.Database.ExecuteNonQueryAsync(sql, cancellationToken, parameters);
            await transaction.CommitAsync(cancellationToken);
            return count;
        }
    }
}
