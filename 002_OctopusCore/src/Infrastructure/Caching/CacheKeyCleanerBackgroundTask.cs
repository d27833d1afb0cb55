/*
 * Background job that runs once a day, first after a one-day delay, and empties the CacheKey table
 * when its row count exceeds a threshold. Only the node that wins a cluster-wide mutex does the
 * work; the others exit at once. Counting and truncating share one read-committed transaction,
 * which is committed only when truncation happens.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Serilog;

namespace Octopus.Core.Infrastructure.Caching;

public class CacheKeyCleanerBackgroundTask(
    IRawRelationalStore store,
    INonThrottledClusterWideMutex clusterWideMutex,
    ILogger logger,
    DisposableCollection disposables
    ) : IPeriodicBackgroundService
{
    /// <summary>
    /// Guards on the table existing in the dbo schema, so the truncate is skipped rather than
    /// failing when the table is absent.
    /// </summary>
    const string TruncateCacheKeyTableSql = @"
PRINT 'Preparing to truncate [CacheKey] table...'
IF EXISTS(SELECT [name] FROM sys.tables WHERE [name] = 'CacheKey' AND [schema_id] = SCHEMA_ID('dbo'))
BEGIN
  PRINT 'Table [CacheKey] exists, truncating...'
  TRUNCATE TABLE [dbo].[CacheKey]
END
ELSE
BEGIN
  PRINT 'Table [CacheKey] doesn''t exist, nothing to do.'
END
";
    
    public TimeSpan NextPollInterval => TimeSpan.FromDays(1);
    
    public TimeSpan StartDelay => TimeSpan.FromDays(1);
    
    /// <summary>
    /// Read on every access, so the count check and both log lines each re-read the variable; the
    /// limit is 1,000,000 when it is not set.
    /// </summary>
    int Threshold => EnvironmentVariables.TryGetOrDefault("OCTOPUS__CacheKeyCleaner__ThresholdLimit", defaultValue: 1_000_000);

    public async Task DoWork(CancellationToken cancellationToken)
    {
        // A null result means another node holds the mutex, so this run does nothing.
        if (await clusterWideMutex.TryAcquire(nameof(CacheKeyCleanerBackgroundTask), cancellationToken) is not {} mutexLock)
        {
            logger.Verbose("Cache key cleanup is being performed by another node. Exiting.");
            return;
        }

        // The lock is handed to the injected collection, which then owns its release, so it is not
        // released when this method returns.
        disposables.Add(mutexLock);
        var tx = await store.BeginTransactionAsync(nameof(CacheKeyCleanerBackgroundTask) + "." + nameof(DoWork), cancellationToken, IsolationLevel.ReadCommitted);
        try {
            
            var numberOfCacheKeys = await tx.DbContext.Database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [dbo].[CacheKey]", cancellationToken);
            
            // Strictly greater: with the default limit, 1,000,000 rows are kept and 1,000,001 rows
            // trigger truncation.
            if (numberOfCacheKeys > Threshold)
            {
                logger.Information("Cache key cleanup found {NumberOfCacheKeys} cache keys, which is greater than the threshold of {Threshold}, so will clean up all cache keys.", numberOfCacheKeys, Threshold);
                await tx.DbContext.Database.ExecuteNonQueryAsync(TruncateCacheKeyTableSql, cancellationToken);
                await tx.CommitAsync(cancellationToken);
            }
            else
            {
                logger.Information("Cache key cleanup found {NumberOfCacheKeys} cache keys, which is less than the threshold of {Threshold}, so will not clean up any cache keys", numberOfCacheKeys, Threshold);
            }
        } finally {
            // On the branch without truncation the transaction is disposed without a commit; only
            // a read was made.
            tx.Dispose();
        }
    }
}
