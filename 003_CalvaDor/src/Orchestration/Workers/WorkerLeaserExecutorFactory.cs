/*
 * Builds a new WorkerLeaserExecutor on each Create call, calling the lease-store delegate at that
 * moment. Each executor therefore works on whatever IWorkerLeases the delegate returns then,
 * together with the task context, pool provider, built-in check and logger that this factory
 * holds.
 */
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Orchestration.Workers.WorkerPools;
using Serilog;

namespace CalvaDor.Orchestration.Workers;

public class WorkerLeaserExecutorFactory : IWorkerLeaserExecutorFactory
{
    readonly Func<IWorkerLeases> workerLeasesFactory;
    readonly ITaskContext taskContext;
    readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;
    readonly IWorkerPoolsProvider workerPoolProvider;
    readonly ILogger logger;

    public WorkerLeaserExecutorFactory(Func<IWorkerLeases> workerLeasesFactory, 
        ITaskContext taskContext, 
        IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker,
        IWorkerPoolsProvider workerPoolProvider,
        ILogger logger)
    {
        this.workerLeasesFactory = workerLeasesFactory;
        this.taskContext = taskContext;
        this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
        this.workerPoolProvider = workerPoolProvider;
        this.logger = logger;
    }

    public IWorkerLeaserExecutor Create()
    {
        // Called on every Create, not once in the constructor, so the lease store is chosen per
        // executor.
        var workerLeases = workerLeasesFactory();

        return new WorkerLeaserExecutor(taskContext, workerLeases, workerPoolProvider, wouldLeaseBuiltInWorker, logger);
    }
}
