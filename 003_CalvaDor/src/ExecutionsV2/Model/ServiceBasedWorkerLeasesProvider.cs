/*
 * Fetches worker leases by running a unit of work whose lambda receives an IWorkerLeases from the
 * executor and returns it unchanged, so the result is the instance that unit of work supplies.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model;

public class ServiceBasedWorkerLeasesProvider : IWorkerLeasesProvider
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedWorkerLeasesProvider(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<IWorkerLeases> GetWorkerLeases(IWorkerLeases workerLeasesFromState, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(
            async (IWorkerLeases? leases, CancellationToken _) =>
            {
                // Awaits an already completed task only so the lambda stays async. The leases!
                // operator assumes the executor passes a non-null instance.
                await Task.CompletedTask;
                return leases!;
            },
            cancellationToken,
            nameof(GetWorkerLeases));
    }
}
