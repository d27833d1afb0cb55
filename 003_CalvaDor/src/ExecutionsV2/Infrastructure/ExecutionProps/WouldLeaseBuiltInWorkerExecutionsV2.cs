/*
 * Reports that no work would run on a built-in worker: WouldRunOnBuiltInWorker returns false
 * whatever pool, target or token it receives.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class WouldLeaseBuiltInWorkerExecutionsV2 : IWouldLeaseBuiltInWorker
{
    public async Task<bool> WouldRunOnBuiltInWorker(
        WorkerPoolId? workerPoolIdOrNull,
        ExecutionsDeploymentTarget inContextOf,
        CancellationToken cancellationToken)
    {
        return await Task.FromResult(false);
    }
}
