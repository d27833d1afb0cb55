/*
 * Loads every worker pool once per instance and keeps one leaser per pool, keyed by pool id.
 * GetLeaserForResolvedPool and GetAllWorkerPools each trigger that load first. The load uses a
 * volatile flag plus a one-slot semaphore, so concurrent first calls load only once. After a
 * successful load the dictionary is never rebuilt, so pools added later are not seen by this
 * instance.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers.Dynamic;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Octopus.Shared;
using Octopus.Shared.Links;

namespace CalvaDor.Orchestration.Workers;

public class WorkerLeaserService : IWorkerPoolsProvider, IWorkerLeaserService
{
    readonly WorkerLeaser.Factory workerLeaserFactory;
    readonly DefaultWorkerLeaser.Factory defaultWorkerLeaserFactory;
    readonly DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory;
    readonly Core.Infrastructure.UnitsOfWork.IUnitOfWorkExecutor unitOfWorkExecutor;
    /// <summary>
    /// Volatile so that the unlocked fast-path read sees the true value written after the
    /// dictionary was filled.
    /// </summary>
    volatile bool leasersInitialized;
    readonly Dictionary<WorkerPoolId, IWorkerLeaser> leasers;
    readonly SemaphoreSlim initializationLock;

    public WorkerLeaserService(
        WorkerLeaser.Factory workerLeaserFactory,
        DefaultWorkerLeaser.Factory defaultWorkerLeaserFactory,
        DynamicWorkerLeaser.Factory dynamicWorkerLeaserFactory,
        Core.Infrastructure.UnitsOfWork.IUnitOfWorkExecutor unitOfWorkExecutor
    )
    {
        this.workerLeaserFactory = workerLeaserFactory;
        this.defaultWorkerLeaserFactory = defaultWorkerLeaserFactory;
        this.dynamicWorkerLeaserFactory = dynamicWorkerLeaserFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        leasers = new();
        initializationLock = new(1, 1);
    }

    public async Task<IWorkerLeaser> GetLeaserForResolvedPool(WorkerPoolId workerPoolId, CancellationToken cancellationToken)
    {
        await EnsureLeasersPrepared(cancellationToken);

        // Lookups read the dictionary without the lock. PrepareAllLeasers, run under the lock
        // before the flag is set, is its only writer.
        if (leasers.TryGetValue(workerPoolId, out var leaser))
        {
            return leaser;
        }

        throw new ControlledFailureException($"Unable to find a pool with ID {workerPoolId}.  A step in this process is configured to execute in a " +
                                             $"pool that does not exist. Configure your steps to target other worker pools, or configure one of your worker pools as the default and remove the specific pool. Learn about [workers]({OctoLink.Create("OnboardingWorkersLearnMore")}).");
    }

    public async Task<List<WorkerPool>> GetAllWorkerPools(CancellationToken cancellationToken)
    {
        await EnsureLeasersPrepared(cancellationToken);

        return leasers.Values.Select(v => v.Pool).ToList();
    }

    async Task EnsureLeasersPrepared(CancellationToken cancellationToken)
    {
        if (leasersInitialized)
            return;
        // If cancellation fires while waiting, the exception is thrown before the try block, so
        // Release is correctly skipped.
        await initializationLock.WaitAsync(cancellationToken);
        try
        {
            // Re-checked under the lock, because another caller may have finished loading while
            // this one waited.
            if (leasersInitialized) return;

            await PrepareAllLeasers(cancellationToken);

            // Set only after success. If loading throws, the flag stays false and the next call
            // retries, and entries that already exist are overwritten by key.
            leasersInitialized = true;
        }
        finally
        {
            initializationLock.Release();
        }
    }

    async Task PrepareAllLeasers(CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<WorkerPool, string>>(
            async (workerPoolDocumentStore, ct) =>
            {
                var workerPools = await workerPoolDocumentStore.WithFullTableCache().Query().ToListAsync(ct);

                var newLeasers = workerPools.Select(p =>
                    {
                        // Order matters. Any pool supporting dynamic workers gets the dynamic
                        // leaser even if it is the default. Among the rest, non-default pools get
                        // the plain leaser and the default pool gets the default leaser.
                        IWorkerLeaser? leaser = p switch
                        {
                            ISupportDynamicWorkers dynamicWorkerPool => dynamicWorkerLeaserFactory(dynamicWorkerPool),
                            _ when !p.IsDefault => workerLeaserFactory(p),
                            _ => defaultWorkerLeaserFactory(p)
                        };
                        return leaser;
                    }
                ).ToList();
                foreach (var newLeaser in newLeasers)
                {
                    // The indexer overwrites, so two pools with the same id leave the later one in
                    // the dictionary.
                    leasers[newLeaser.Pool.Id.ToWorkerPoolId()] = newLeaser;
                }
            }, cancellationToken);
    }
}
