/*
 * Keeps a lock-guarded set of DbContexts that currently hold a transaction, with a list of log
 * messages for each, so diagnostics can show what each open transaction has been doing. Track adds
 * a context and then compares the number of active contexts with the SQL connection pool size.
 * Above certain shares of the pool it logs the count, writes detailed dumps at Debug, or writes an
 * Error dump at most once a minute. Untrack drops both the context and its messages. Messages can
 * be added only while a context is tracked, and can be looked up by SQL Server process id.
 */
using System.Data.Common;
using Octopus.Time;
using Microsoft.EntityFrameworkCore;
using Serilog.Events;
using Microsoft.Data.SqlClient;
using Serilog;
using System.Text;

namespace Octopus.Core.RelationalStorage;

public class DbContextTracker
{
    /// <summary>
    /// Earliest time the next Error dump may be written. It starts at construction time, so the
    /// first dump is not delayed.
    /// </summary>
    private DateTimeOffset nextHighTransactionCountLogTime;
    private readonly IClock clock;
    private readonly ILogger logger;
    private readonly int maxPoolSize;

    public DbContextTracker(IClock clock, ILogger logger, ISqlConnectionMaxPoolSizeProvider maxPoolSizeProvider) : this(clock, logger, maxPoolSizeProvider.GetMaxPoolSize())
    {
    }

    public DbContextTracker(IClock clock, ILogger logger, int maxPoolSize)
    {
        this.clock = clock;
        this.logger = logger;
        this.nextHighTransactionCountLogTime = clock.GetUtcTime();
        this.maxPoolSize = maxPoolSize;
    }

    readonly object lockObject = new();
    protected readonly HashSet<DbContext> dbContexts = new();
    protected readonly Dictionary<DbContextId, string[]> dbContextLogs = new();

    public void Track(DbContext dbContext)
    {
        lock (lockObject)
        {
            dbContexts.Add(dbContext);
            // TryAdd keeps the existing messages when a context that is already present is tracked
            // again, for example on a second transaction event.
            dbContextLogs.TryAdd(dbContext.ContextId, Array.Empty<string>());
        }

        // Runs outside the lock and reads its own snapshot of the count, so the logged number may
        // already be stale.
        TrackHighNumberOfTransactions();
    }

    public void Untrack(DbContext dbContext)
    {
        lock (lockObject)
        {
            dbContexts.Remove(dbContext);
            dbContextLogs.Remove(dbContext.ContextId);
        }
    }

    void TrackHighNumberOfTransactions()
    {
        var numberOfTransactions = this.SnapshotTransactionCount();

        // With maxPoolSize 100, a count of 80 or fewer returns here. From 81 to 89 only the count
        // is logged. From 90 to 99 a Debug dump is added when Debug is enabled. At 100 or more an
        // Error dump is written if the minute has passed; otherwise the Debug branch applies.
        if (numberOfTransactions <= (maxPoolSize * 0.80))
        {
            return;
        }

        logger.Information("{NumberOfTransactions} transactions active", numberOfTransactions);

        if (numberOfTransactions >= maxPoolSize && this.clock.GetUtcTime() > this.nextHighTransactionCountLogTime)
        {
            // Moves the throttle forward one minute before logging, so further Error dumps are
            // held back for that time.
            nextHighTransactionCountLogTime = clock.GetUtcTime() + TimeSpan.FromMinutes(1);
            LogHighNumberOfTransactions(LogEventLevel.Error);
        }
        else if (numberOfTransactions >= (maxPoolSize * 0.9) && logger.IsEnabled(LogEventLevel.Debug))
        {
            LogHighNumberOfTransactions(LogEventLevel.Debug);
        }
    }

    void LogHighNumberOfTransactions(LogEventLevel level)
    {
        var sb = new StringBuilder();
        this.WriteCurrentTransactions(sb);
        this.logger.Write(level, "There are a high number of transactions active. The below information may help the Octopus team diagnose the problem:\nNow: {CurrentTime}\n{CurrentTransactions}",
            clock.GetUtcTime(), sb.ToString());
    }
    
    public void WriteCurrentTransactions(StringBuilder sb)
    {
        lock (lockObject)
        {
            // With no tracked contexts nothing at all is appended, not even the header.
            if (dbContexts.Count == 0)
            {
                return;
            }

            sb.AppendLine().AppendLine()
                .AppendLine("Entity Framework logs:").AppendLine();

            foreach (var dbContext in dbContexts)
            {
                // The heading uses the context's current transaction id, which comes out blank
                // when the context has no current transaction.
                sb.AppendLine($"Context \"{dbContext.Database.CurrentTransaction?.TransactionId}\":")
                    .AppendLine(this.GetLogMessages(dbContext.ContextId))
                    .AppendLine();
            }
        }
    }

    int SnapshotTransactionCount()
    {
        lock (lockObject)
        {
            return dbContexts.Count;
        }
    }

    public void AddLogMessage(DbContext dbContext, string logMessage)
    {
        lock (lockObject)
        {
            if (!dbContexts.Contains(dbContext))
            {
                throw new Exception($"The DbContext '{dbContext.ContextId}' isn't currently tracked");
            }

            if (!dbContextLogs.TryGetValue(dbContext.ContextId, out var logMessages))
            {
                dbContextLogs.Add(dbContext.ContextId, [logMessage]);
                return;
            }

            // Each message copies the existing array into a new one that is one longer.
            logMessages = logMessages.Concat([logMessage]).ToArray();
            dbContextLogs[dbContext.ContextId] = logMessages;
        }
    }

    private string GetLogMessages(DbContextId contextId)
    {
        lock (lockObject)
        {
            // Called from WriteCurrentTransactions while that method already holds the lock. C#
            // locks are reentrant, so the nested lock does not block.
            var logMessages = dbContextLogs[contextId];
            return string.Join('\n', logMessages);
        }
    }

    /// <summary>
    /// Returns the stored array of the first tracked context whose SQL connection has this server
    /// process id, or null when none matches.
    /// </summary>
    public string[]? TryGetLogMessagesByServerProcessId(int spid)
    {
        lock (lockObject)
        {
            var dbContext = dbContexts.FirstOrDefault(dbContext =>
                dbContext.Database.GetDbConnection() is SqlConnection sqlConnection && sqlConnection.ServerProcessId == spid);
            if (dbContext is not null)
            {
                return this.dbContextLogs[dbContext.ContextId];
            }
        }

        return null;
    }
}
