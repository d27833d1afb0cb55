using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.Workers;

/// <summary>
/// The primary reason for having this arguments object at all - the arguments will be passed to the ServiceBus for a worker to lease
/// </summary>
public class LeaseWorkerArguments
{
    /// <summary>
    /// Only worker ids are kept, so the arguments hold plain values rather than worker objects.
    /// </summary>
    public readonly ServerTaskId ServerTaskId;
    public readonly WorkerPoolId WorkerPoolId;
    public readonly string[] WorkerIdsAtLeaseCap;
    public readonly LeaseKey LeaseKey;

    public LeaseWorkerArguments(ServerTaskId serverTaskId, WorkerPoolId workerPoolId, ExecutionsWorker[] workersAtLeaseCap, LeaseKey leaseKey)
    {
        ServerTaskId = serverTaskId;
        WorkerPoolId = workerPoolId;
        WorkerIdsAtLeaseCap = workersAtLeaseCap.Select(worker => worker.Id).ToArray();
        LeaseKey = leaseKey;
    }
}
