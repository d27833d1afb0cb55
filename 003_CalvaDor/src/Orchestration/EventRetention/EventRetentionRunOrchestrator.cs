/*
 * Performs one step of event retention each time an event retention run's time passes. It first
 * skips the run while any data migration is not finished. It then tries a cluster-wide mutex, so
 * that only one server exports at a time, and skips if the mutex is held elsewhere. With the mutex
 * held, it exports one batch and maps the outcome to Completed, CompletedWithMoreBatches or
 * Failed. Every path ends in Complete, which stamps the run with the result, the current UTC time
 * and the configured delays, then saves it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.EventRetention;
using Octopus.Core.EventRetention.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.Model.EventRetentionRun;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Orchestration.EventRetention
{
    public class EventRetentionRunOrchestrator :
        IHandleDomainEvent<EventRetentionRunTimePassedDomainEvent>
    {
        readonly IDocumentStore<Core.Model.EventRetentionRun.EventRetentionRun, EventRetentionRunId> eventRetentionRunDocumentStore;
        readonly IDocumentStore<DataMigrationState, string> dataMigrationStateDocumentStore;
        readonly IEventRetentionConfigurationStore configurationStore;
        readonly IEventRetention eventRetention;
        readonly INonThrottledClusterWideMutex clusterWideMutex;
        /// <summary>
        /// A collection supplied from outside; the acquired mutex is added to it instead of being
        /// released in this class.
        /// </summary>
        readonly DisposableCollection disposables;
        readonly ILogger logger;
        readonly IClock clock;

        public EventRetentionRunOrchestrator(
            IDocumentStore<Core.Model.EventRetentionRun.EventRetentionRun, EventRetentionRunId> eventRetentionRunDocumentStore,
            IDocumentStore<DataMigrationState, string> dataMigrationStateDocumentStore,
            IEventRetentionConfigurationStore configurationStore,
            IEventRetention eventRetention,
            INonThrottledClusterWideMutex clusterWideMutex,
            DisposableCollection disposables,
            ILogger logger,
            IClock clock)
        {
            this.eventRetentionRunDocumentStore = eventRetentionRunDocumentStore;
            this.dataMigrationStateDocumentStore = dataMigrationStateDocumentStore;
            this.configurationStore = configurationStore;
            this.eventRetention = eventRetention;
            this.clusterWideMutex = clusterWideMutex;
            this.disposables = disposables;
            this.logger = logger;
            this.clock = clock;
        }

        public async Task Handle(EventRetentionRunTimePassedDomainEvent timePassedDomainEvent, CancellationToken cancellationToken)
        {
            var eventRetentionRun = timePassedDomainEvent.EventRetentionRun;

            // Migrations are checked before the mutex is tried, so no lock is taken while any
            // migration is still running.
            if (!await HaveAllMigrationsFinished(cancellationToken))
            {
                logger.Information("Some migration jobs are still running. Waiting for completion");
                await Complete(eventRetentionRun, EventRetentionRunResult.Skipped, cancellationToken);
                return;
            }

            var timer = Stopwatch.StartNew();
            logger.Verbose("Attempting to acquire lock for {BackgroundTask}", GetType().FullName);
            // The mutex name is the class name, so every server contends for the same key; a null
            // result means another holder has it.
            var lck = await clusterWideMutex.TryAcquire(nameof(EventRetentionRunOrchestrator), cancellationToken);
            if (lck == null)
            {
                // Another process is already running this at the same time, but it allows us to run
                // this task at a high frequency on all servers and make this design High Availability
                // without putting much load on the database via background tasks.
                logger.Verbose("Another process is already running {BackgroundTask}. Nothing to do here.", GetType().FullName);
                await Complete(eventRetentionRun, EventRetentionRunResult.Skipped, cancellationToken);
                return;
            }

            // The lock is not released within this method; its release follows the disposal of the
            // injected collection.
            disposables.Add(lck);

            EventRetentionRunResult result;
            try
            {
                var moreBatches = await eventRetention.ExportBatch(cancellationToken);
                // True from ExportBatch means rows remain to export and maps to
                // CompletedWithMoreBatches; false maps to Completed.
                result = moreBatches ? EventRetentionRunResult.CompletedWithMoreBatches : EventRetentionRunResult.Completed;
                logger.Information("Completed Event Retention in {Elapsed:c} with more batches {MoreBatches}.", timer.Elapsed, moreBatches);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging, and the run is still completed with
                // Failed, so a failing export never escapes the handler.
                logger.Error(ex, "Failed Event Retention in {Elapsed:c}. Delaying Event Retention for {WaitTime:T}.", timer.Elapsed, configurationStore.IdleDelayAfterUnexpectedError);
                result = EventRetentionRunResult.Failed;
            }

            await Complete(eventRetentionRun, result, cancellationToken);
        }

        async Task Complete(Core.Model.EventRetentionRun.EventRetentionRun eventRetentionRun, EventRetentionRunResult result, CancellationToken cancellationToken)
        {
            // All three delays are passed whatever the result; the run itself chooses which one
            // applies to the result it receives.
            eventRetentionRun.Complete(
                result,
                clock.GetUtcTime(),
                configurationStore.IdleDelay,
                configurationStore.IdleDelayAfterUnexpectedError,
                configurationStore.BetweenExportBatchDelay
            );
            await eventRetentionRunDocumentStore.Update(eventRetentionRun, cancellationToken);
        }

        async Task<bool> HaveAllMigrationsFinished(CancellationToken cancellationToken)
        {
            // Returns true only when no DataMigrationState has a status other than Finished, so an
            // empty store counts as all finished.
            return !await dataMigrationStateDocumentStore
                .Query()
                .Where(z => z.Status != DataMigrationStatus.Finished)
                .AnyAsync(cancellationToken);
        }
    }
}
