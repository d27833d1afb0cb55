/*
 * Data access for event retention. It streams archivable events dated before a given date in
 * batches of a given size, and deletes events by their numeric auto ids, returning an int. It also
 * tells whether an exception is a SQL command timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.EventRetention
{
    public interface IEventRetentionStore
    {
        IAsyncEnumerable<ArchivableEvent> FetchRecords(
            int batchSize,
            DateTime beforeDate,
            CancellationToken cancellationToken);

        Task<int> DeleteRecords(
            IEnumerable<long> eventAutoIds,
            CancellationToken cancellationToken);

        bool IsSqlCommandTimeout(Exception exception);
    }
}
