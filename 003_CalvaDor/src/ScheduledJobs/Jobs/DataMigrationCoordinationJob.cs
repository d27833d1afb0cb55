/*
 * Runs long-running data migrations one batch at a time as a once-per-cluster job. Each Trigger
 * opens a transaction, loads every DataMigrationState, picks the in-progress migration or else the
 * earliest not-started one by Ordinal, runs one batch through the migration executor, then updates
 * and commits that state. The nextRunTime field is the only state shared between Trigger and
 * GetNextRunTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DataMigrations;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.RelationalStorage;
using CalvaDor.Orchestration.Logging;
using Octopus.Time;
using Serilog;
using Serilog.Events;

namespace CalvaDor.ScheduledJobs.Jobs;

public class DataMigrationCoordinationJob : IOnePerClusterJob
{
    readonly IRawRelationalStore rawStore;
    readonly IMigrationExecutor migrationExecutor;
    readonly ILogger logger;
    readonly IClock clock;

    /// <summary>
    /// Holds its default value until the first Trigger. After that it is one minute, twenty
    /// minutes, the current time or the executor's requested time, depending on how the last run
    /// ended.
    /// </summary>
    DateTimeOffset nextRunTime;

    public DataMigrationCoordinationJob(IRawRelationalStore rawStore, IMigrationExecutor migrationExecutor, ILogger logger, IClock clock)
    {
        this.rawStore = rawStore;
        this.migrationExecutor = migrationExecutor;
        this.logger = logger;
        this.clock = clock;
    }

    public DateTimeOffset GetNextRunTime()
    {
        return nextRunTime;
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // This is set first so that if any later step throws, the next attempt is one minute away.
        nextRunTime = clock.GetUtcTime().AddMinutes(1);
        using var executionTimer = ExecutionTimer.Begin("Long running data migrations", logger, nameof(DataMigrationCoordinationJob));
        using var transaction = await rawStore.BeginTransactionAsync(nameof(DataMigrationCoordinationJob), cancellationToken);
        var states = await transaction.Query<DataMigrationState>().ToListAsync(cancellationToken);

        var migrationState = SelectTheNextUnfinishedMigration(states);

        // No state is InProgress or NotStarted, so polling backs off to twenty minutes and the
        // transaction is disposed without a commit.
        if (migrationState == null)
        {
            var now = clock.GetUtcTime().AddMinutes(20);
            logger.Verbose("No unfinished long running migrations to work on. Will look again at {NoMoreMigrationsNextRunTime}", now);
            nextRunTime = now;
            return;
        }

        var result = await ExecuteMigration(migrationState, cancellationToken);
        PersistMigrationState(transaction, migrationState);
        WarnIfExecutionTimeExceedsThirtySeconds(executionTimer, migrationState);

        // After a final batch the next run is due now, so the next migration in Ordinal order
        // starts at once. Otherwise the executor's NextRunTime sets the pace.
        nextRunTime = result.WasLastBatch ? clock.GetUtcTime() : result.NextRunTime;
    }

    void WarnIfExecutionTimeExceedsThirtySeconds(ExecutionTimer executionTimer, DataMigrationState migrationState)
    {
        var elapsedSeconds = executionTimer.Elapsed.TotalSeconds;
        // For example, 42.5 seconds logs at Warning and exactly 30 seconds logs at Information.
        var level = elapsedSeconds > 30 ? LogEventLevel.Warning : LogEventLevel.Information; 
        logger.Write(level, "Long running migration batch for {DataMigrationState} took {Elapsed} seconds. {PercentComplete:N2}% complete.", migrationState.Type, elapsedSeconds, migrationState.GetPercentComplete());
    }

    void PersistMigrationState(IRawRelationalTransaction transaction, DataMigrationState migrationState)
    {
        transaction.Update(migrationState);
        transaction.Commit();
        logger.Verbose("Persisted state for long running migration {DataMigrationState} and the next run time is {NextRunTime:O}", migrationState.Type, nextRunTime);
    }

    async Task<DataMigrationResult> ExecuteMigration(DataMigrationState migrationState, CancellationToken cancellationToken)
    {
        logger.Verbose("Found a long running migration to work on: {DataMigrationState} ({DataMigrationStatus}) - commencing a batch.", migrationState.Type, migrationState.Status);
        var result = await migrationExecutor.Execute(migrationState, cancellationToken);
        // A batch that is not the last leaves the state InProgress, so the next run picks it again
        // before any NotStarted state.
        migrationState.Status = result.WasLastBatch ? DataMigrationStatus.Finished : DataMigrationStatus.InProgress;
        logger.Verbose("Batch for long running migration {DataMigrationState} with overall status: {DataMigrationStatus}", migrationState.Type, migrationState.Status);
        return result;
    }

    DataMigrationState? SelectTheNextUnfinishedMigration(IEnumerable<DataMigrationState> states)
    {
        logger.Verbose("Looking for any unfinished long running migrations to work on.");
        var ordered = states.OrderBy(s => s.Ordinal);
        // SingleOrDefault throws if more than one state is InProgress. Only when none is
        // InProgress is the lowest-Ordinal NotStarted state chosen.
        var migrationState = ordered.SingleOrDefault(st => st.Status == DataMigrationStatus.InProgress) ??
                             ordered.FirstOrDefault(st => st.Status == DataMigrationStatus.NotStarted);
        return migrationState;
    }
}
