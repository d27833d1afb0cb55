/*
 * Answers whether an action would run on the built-in worker without leasing one. It loads every
 * worker pool and resolves which pool to use from the requested id, which may be null, and the
 * target in context. It then fetches the leaser for that resolved pool and asks it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Orchestration.Workers.WorkerPools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public class WouldLeaseBuiltInWorkerV1 : IWouldLeaseBuiltInWorker
{
    readonly IWorkerPoolsProvider workerPoolsProvider;
    readonly IWorkerLeaserService workerLeaserService;

    public WouldLeaseBuiltInWorkerV1(IWorkerLeaserService workerLeaserService, IWorkerPoolsProvider workerPoolsProvider)
    {
        this.workerPoolsProvider = workerPoolsProvider;
        this.workerLeaserService = workerLeaserService;
    }
    public async Task<bool> WouldRunOnBuiltInWorker(WorkerPoolId? workerPoolIdOrNull, ExecutionsDeploymentTarget? inContextOf, CancellationToken cancellationToken)
    {
        var all = await workerPoolsProvider.GetAllWorkerPools(cancellationToken);
        // Resolution needs the full pool list, so all pools are loaded first even when an explicit
        // id is given.
        var poolId = all.ResolveWorkerPoolIdToUse(workerPoolIdOrNull, inContextOf);
        var leaser = await workerLeaserService.GetLeaserForResolvedPool(poolId, cancellationToken);

        // The leaser is only queried here, and no worker is leased.
        return await leaser.WouldLeaseBuiltInWorker(cancellationToken);
    }
}
