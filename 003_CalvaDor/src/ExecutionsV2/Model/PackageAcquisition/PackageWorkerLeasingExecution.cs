/*
 * Tracks and runs worker-leasing work for the dependencies that must be in place before leasing a
 * worker. Each dependency gets one ExecutionsDependencyActionExecution, and these run in list
 * order until one reports an error or a failure. Start drives the first pass. Handle resumes work
 * when a service-bus event arrives: a success event is routed to its matching dependency, which is
 * then handled before the remaining incomplete ones continue. Results are lists: a single entry on
 * error, failure or in-progress, or one entry per dependency once every pass completes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using NServiceBus;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class PackageWorkerLeasingExecution
{
    /// <summary>
    /// Starts as an empty list, so the getter has a non-null value when the private constructor is
    /// used and nothing has been loaded yet.
    /// </summary>
    List<ExecutionsDependencyActionExecution> dependencyActionExecutions = new();
    /// <summary>
    /// Sets only the Id; the dependency list keeps its empty initial value.
    /// </summary>
    PackageWorkerLeasingExecution(PackageWorkerLeasingExecutionId id)
    {
        Id = id;
    }

    internal PackageWorkerLeasingExecution(PackageWorkerLeasingExecutionId id,
                                          List<ExecutionsDependencyActionExecution> dependencyActionExecutions,
                                          ILazyLoader? lazyLoader = null)
        : this(id)
    {
        DependencyActionExecutions = dependencyActionExecutions;
        LazyLoader = lazyLoader;
    }

    public ILazyLoader? LazyLoader { get; }
    public PackageWorkerLeasingExecutionId Id { get; private set; }
    public byte[]? DataVersion { get; private set; }

    public List<ExecutionsDependencyActionExecution> DependencyActionExecutions
    {
        // Goes through the EF Core lazy-loader extension, then falls back to a new empty list if
        // the field is null.
        get => LazyLoader.Load(this, ref dependencyActionExecutions) ?? new List<ExecutionsDependencyActionExecution>();
        private init => dependencyActionExecutions = value;
    }

    /// <summary>
    /// Maps each incoming dependency to its execution-model form and wraps it in a new dependency
    /// execution, keeping the input order, under a freshly generated id.
    /// </summary>
    public static PackageWorkerLeasingExecution Create(IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependencies)
    {
        var dependencyActionExecutions = dependencies
            .Select(dep => ExecutionsDependencyActionExecution.Create(MapFromDependencyRequiredByActionBeforeLeasingToExecutionsDependencyRequiredByActionBeforeLeasing.Map(dep)))
            .ToList();

        return new PackageWorkerLeasingExecution(new PackageWorkerLeasingExecutionId(), dependencyActionExecutions);
    }

    /// <summary>
    /// Creates one worker leaser executor from the factory and shares it across every dependency
    /// run in this pass.
    /// </summary>
    public async Task<List<ExecutionsDependencyRequiredByActionResult>> Start(PackageWorkerLeasingExecutionArgs args, StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        var result = await ContinueExecution(
                                                args,
                                                stepExecutionProps.PackageWorkerLeasingExecutor,
                                                stepExecutionProps.WorkerLeaserExecutorFactory.Create(),
                                                executionCancellation);
        return result;
    }

    /// <summary>
    /// A leasing-failed event becomes a single Failed result carrying the event's error message.
    /// Any other message type yields a single Executing result, meaning the work is still in
    /// progress.
    /// </summary>
    public async Task<List<ExecutionsDependencyRequiredByActionResult>> Handle(PackageWorkerLeasingExecutionArgs args, StepExecutionProps stepExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        if (message is PackageWorkerLeasedSuccessfullyServiceBusEvent workerLeased)
            return await HandleWorkerLeased(workerLeased, args, stepExecutionProps, executionCancellation);
    
        if (message is PackageWorkerLeasingFailedServiceBusEvent workerLeasingFailed)
            return
            [
                new ExecutionsDependencyRequiredByActionResult(
                                                               ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(workerLeasingFailed.ErrorMessage))) 
            ];
        
        return
        [
            new ExecutionsDependencyRequiredByActionResult(ExecutionOutcome.Executing())
        ];
    }

    /// <summary>
    /// Runs only the incomplete dependencies, one at a time. The first error or failure ends the
    /// pass early. For example, with three pending dependencies where the second fails, a
    /// one-element failure list is returned and the third is never run.
    /// </summary>
    async Task<List<ExecutionsDependencyRequiredByActionResult>> ContinueExecution(PackageWorkerLeasingExecutionArgs args, IPackageWorkerLeasingExecutor packageWorkerLeasingExecutor, IWorkerLeaserExecutor workerLeaserExecutor, IExecutionCancellation executionCancellation)
    {
        foreach (var dependencyActionExecution in DependencyActionExecutions.Where(dae => !dae.IsComplete))
        {
            var status = await dependencyActionExecution.Execute(args.TaskLog, args.ProcessExecutionId, args.StepExecutionId,workerLeaserExecutor, packageWorkerLeasingExecutor, executionCancellation.OperationCancellationToken);
            if (status.HasError || status.HasFailed)
                return
                [
                    new ExecutionsDependencyRequiredByActionResult(status)
                ];
        }
    
        // Every dependency reaches this point, including those completed earlier, so the list has
        // one result per dependency.
        return DependencyActionExecutions.Select(x => x.CalculateExecutionsDependencyRequiredByAction()).ToList();
    }

    async Task<List<ExecutionsDependencyRequiredByActionResult>> HandleWorkerLeased(PackageWorkerLeasedSuccessfullyServiceBusEvent packageWorkerLeasedEvent, PackageWorkerLeasingExecutionArgs args, StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Matches the event to its dependency by the execution id carried in the event; a missing
        // match becomes a general failure.
        var executionsDependencyRequiredByActionExecution = DependencyActionExecutions.FirstOrDefault(dae => dae.Id == packageWorkerLeasedEvent.ExecutionsDependencyActionExecutionId);
        
        if (executionsDependencyRequiredByActionExecution is null)
        {
            return [new ExecutionsDependencyRequiredByActionResult(ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Unable to find DependencyActionExecution with Id: {packageWorkerLeasedEvent.ExecutionsDependencyActionExecutionId}")))];
        }

        var workerLeaserExecutor = stepExecutionProps.WorkerLeaserExecutorFactory.Create();
        var result = await executionsDependencyRequiredByActionExecution.Handle(packageWorkerLeasedEvent, args.TaskLog, workerLeaserExecutor, stepExecutionProps.PackageWorkerLeasingExecutor, executionCancellation.OperationCancellationToken);
        if (result.HasError || result.HasFailed)
            return
            [
                new ExecutionsDependencyRequiredByActionResult(result)
            ];
    
        // After the leased dependency is handled, the same executor is reused to carry on with any
        // dependencies still incomplete.
        return await ContinueExecution(args, stepExecutionProps.PackageWorkerLeasingExecutor, workerLeaserExecutor, executionCancellation);
    }
}
