/*
 * Discharges a package worker's lease by opening a unit of work, finding the leaser for the
 * resolved pool, and calling Discharge with the lease and worker ids. The work is wrapped by the
 * non-resilient ExecutionOutcome helper. The operation cancellation token passes from that helper
 * through the unit of work into both service calls.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Executions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model;

public class ServiceBasedDischargePackageWorkerStrategy : IDischargePackageWorkerStrategy
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedDischargePackageWorkerStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<ExecutionOutcome> DischargePackageWorker(
        ProcessExecutionId processExecutionId,
        WorkerPoolId? workerPoolId,
        string? workerId,
        string? leaseId,
        CorrelationId correlationId,
        DischargePackageWorkerExecutionId dischargePackageWorkerExecutionId,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation
    )
    {
        // The helper hands the token to this lambda, which passes it on to Execute; the operation
        // name recorded for the unit of work is the method name.
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
            async token => await unitOfWorkExecutor.Execute(
                async (IWorkerLeaserService workerLeaserService, CancellationToken ct) =>
                {
                    // workerPoolId may be null here; it is passed unchanged to the resolving call.
                    var leaserService = await workerLeaserService.GetLeaserForResolvedPool(workerPoolId, ct);
                    // The null-forgiving operators mean the method expects leaseId and workerId to
                    // be set, even though their parameter types allow null.
                    await leaserService.Discharge(leaseId!, workerId!, taskLog, ct);
                },
                token,
                nameof(DischargePackageWorker)
            ), executionCancellation.OperationCancellationToken
        );
    }
}
