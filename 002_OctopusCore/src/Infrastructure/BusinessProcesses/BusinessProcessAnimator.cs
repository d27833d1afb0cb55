using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Infrastructure.BusinessProcesses;

/// <summary>
/// Advances one pending business process of type T per call, picked oldest-first by LastModified,
/// so work rotates across all pending records.
/// </summary>
class BusinessProcessAnimator<T, TTKey> : IPeriodicBackgroundService
    where T : class, IBusinessProcess, IId<TTKey>
{
    static readonly ActivitySource BusinessProcessesActivitySource = new("Octopus.BusinessProcesses");
    readonly IDocumentStore<T, TTKey> documentStore;
    readonly IClock clock;
    readonly ILogger logger;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly DisposableCollection disposables;
    readonly ISpacesCache spacesCache;
    readonly IAnimatorQueryFilter<T, TTKey> queryFilter;
    readonly IBusinessProcessAnimatorConfiguration<T, TTKey> configuration;

    public BusinessProcessAnimator(
        IDocumentStore<T, TTKey> documentStore,
        IClock clock,
        ILogger logger,
        INonThrottledClusterWideMutex clusterWideMutex,
        DisposableCollection disposables,
        ISpacesCache spacesCache,
        IAnimatorQueryFilter<T, TTKey> queryFilter,
        IBusinessProcessAnimatorConfiguration<T, TTKey> configuration)
    {
        this.documentStore = documentStore;
        this.clock = clock;
        this.logger = logger;
        this.clusterWideMutex = clusterWideMutex;
        this.disposables = disposables;
        this.spacesCache = spacesCache;
        this.queryFilter = queryFilter;
        this.configuration = configuration;
        // Start at the idle interval until the first poll finds pending work.
        NextPollInterval = configuration.IdlePollInterval;
    }

    public TimeSpan StartDelay => configuration.StartDelay;
    public TimeSpan NextPollInterval { get; private set; }

    public async Task DoWork(CancellationToken cancellationToken)
    {
        using var activity = BusinessProcessesActivitySource.StartActivity($"BusinessProcessAnimator.DoWork: {typeof(T).FriendlyName()}");

        var predicate = queryFilter.Create();
        // Ordering by LastModified works together with BumpLastModified below: each processed
        // record moves to the back of the queue.
        var entity = await documentStore.Query()
            .Where(x => x.BusinessProcessState != BusinessProcessState.Completed)
            .Where(predicate)
            .OrderBy(x => x.LastModified)
            .FirstOrDefaultAsync(cancellationToken);
        if (entity == null)
        {
            logger.Verbose("No business processes of type {BusinessProcessType} are pending animation.", typeof(T).Name);
            // No pending work, so poll slowly; any found record switches this back to the active
            // interval.
            NextPollInterval = configuration.IdlePollInterval;
            return;
        }

        NextPollInterval = configuration.ActivePollInterval;

        var id = entity.Id;
        activity?.AddTag("business_process.entity.id", id);

        // If more than one node is running an AnimatorService, the mutex is to ensure only 1 of them is processing
        // the entity for the current interval.
        logger.Verbose("Attempting to acquire lock for {EntityId}", id);
        // The lock name is only the id, so two process types sharing an id would contend for the
        // same lock.
        var aMutex = await clusterWideMutex.TryAcquire($"{id}", cancellationToken);
        // A null mutex means another node holds the record; it is skipped for this interval
        // without bumping it.
        if (aMutex == null)
        {
            logger.Verbose("Another process is already animating {BusinessProcessType} {EntityId}. Nothing to do here.", typeof(T).Name, id);
            return;
        }

        // If TimePasses takes any longer than the lock's Timeout value, then the lock will be auto-released while we hold on to the document for
        // updating. This would allow another animator thread to start up on the same entity, while we continue to stomp on the document
        // in memory and in the database. That will screw up our data.
        disposables.Add(aMutex);

        try
        {
            logger.Verbose("Animating business process {BusinessProcessType} {EntityId}", typeof(T).Name, id);

            // Re-read under the mutex so the copy is current; if another node has already
            // processed this record it is no longer the oldest, so skip this interval.
            var current = await documentStore.Query()
                .Where(x => x.BusinessProcessState != BusinessProcessState.Completed)
                .Where(predicate)
                .OrderBy(x => x.LastModified)
                .FirstOrDefaultAsync(cancellationToken);
            if (current == null || !EqualityComparer<TTKey>.Default.Equals(current.Id, id))
            {
                logger.Verbose("Business process {BusinessProcessType} {EntityId} was already processed by another node.", typeof(T).Name, id);
                return;
            }
            entity = current;

            var now = clock.GetUtcTime();

            logger.Verbose("Taking row lock on entity {EntityId}", id);

            logger.Verbose("Obtained lock on entity {EntityId}", id);
            var entityWithSpace = entity as IMayHaveSpace;
            // Records with no SpaceId are always animated; only a SpaceId whose space is gone
            // skips TimePasses.
            if (entityWithSpace?.SpaceId != null && await spacesCache.GetSpace(entityWithSpace.SpaceId, cancellationToken) == null)
            {
                logger.Verbose("Business processes of type {BusinessProcessType} is for space {SpaceId}, which no longer exists, so it will not be animated.", typeof(T).Name, entityWithSpace.SpaceId);
            }
            else
            {
                // Animating the business process
                entity.TimePasses(now);
                activity?.AddEvent(new ActivityEvent("Time passed for entity"));
            }

            // The bump and save happen even when animation was skipped, so a record in a deleted
            // space moves to the back rather than blocking the head of the queue.
            entity.BumpLastModified(now);
            await documentStore.Update(entity, cancellationToken);
            logger.Verbose("Released row lock on entity {EntityId}", id);

        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so one failing record does not stop
            // the periodic loop; the record is moved to the back and picked up again on a later poll.
            logger.Error(ex, "Business Process Animator exception for {BusinessProcessType} {EntityId}", typeof(T).Name, id);
            try
            {
                // A fresh copy is bumped, so a stale or half-animated copy is not saved.
                var fresh = await documentStore.GetAsync(id, cancellationToken);
                fresh.BumpLastModified(clock.GetUtcTime());
                await documentStore.Update(fresh, cancellationToken);
            }
            catch (Exception bumpEx)
            {
                logger.Error(bumpEx, "Could not move {BusinessProcessType} {EntityId} to the back of the queue", typeof(T).Name, id);
            }
        }
    }
}
