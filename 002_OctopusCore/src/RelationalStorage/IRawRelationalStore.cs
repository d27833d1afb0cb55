/*
 * Opens named raw relational transactions, either synchronously or asynchronously with
 * cancellation. Isolation is read-committed unless the caller gives another level. The connection
 * string and pool size properties are obsolete in favour of their provider interfaces.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.RelationalStorage
{
    public interface IRawRelationalStore
    {
        [Obsolete("Use ISqlConnectionStringProvider instead.")]
        string ConnectionString { get; }
        
        [Obsolete("Use ISqlConnectionMaxPoolSizeProvider instead.")]
        int MaxPoolSize { get; }

        IRawRelationalTransaction BeginTransaction(string name,
            IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);

        Task<IRawRelationalTransaction> BeginTransactionAsync(string name, CancellationToken cancellationToken,
            IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);
    }
}
