/*
 * Leases workers for package dependencies, one dependency action at a time, as a resumable state
 * machine. LeaseWorkers creates a DependencyActionExecution for each dependency and then advances
 * through the incomplete ones in order. When one needs a lease, the returned LeaseWorkerSideEffect
 * is the request, and control goes back to the caller. Handle takes the
 * WorkerLeasedSuccessfullyServiceBusEvent that answers that request, gives it to the first
 * incomplete execution, and resumes. Once no execution asks for a lease, Result holds the non-null
 * results and null is returned. LeaseWorkersV1Adaptor drives the same loop in-process for callers
 * without message-based execution ids.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2.V1Adaptor;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Workers;
using Octopus.Shared;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

/// <summary>
/// When running on a worker pool, we need to lease a worker before we can perform a task.
/// </summary>
public class PackageWorkerLeasingExecution
{
    readonly MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature;
    /// <summary>
    /// Holds the leasing state between calls. Entries are processed in list order, and IsComplete
    /// marks those already finished.
    /// </summary>
    public List<DependencyActionExecution> DependencyActionExecutions { get; private set; }
    /// <summary>
    /// Empty until Execute finishes a full pass; read it only after a call has returned null.
    /// </summary>
    public IReadOnlyList<DependencyRequiredByAction> Result { get; private set; }

    public PackageWorkerLeasingExecution(MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature)
    {
        this.multiPackageStaticWorkerPoolLeaseKeyFeature = multiPackageStaticWorkerPoolLeaseKeyFeature;
        DependencyActionExecutions = new List<DependencyActionExecution>();
        Result = Array.Empty<DependencyRequiredByAction>();
    }

    public async Task<LeaseWorkerSideEffect?> LeaseWorkers(
        IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
        IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependenciesRequiredByActionsBeforeLeasings,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CancellationToken cancellationToken)
    {
        // Replaces any earlier state, so calling this again starts leasing over from the
        // beginning.
        DependencyActionExecutions = dependenciesRequiredByActionsBeforeLeasings.Select(DependencyActionExecution.Create).ToList();
        return await Execute(resilientWorkerLeaserExecutor, taskLog, processExecutionId, stepExecutionId, cancellationToken);
    }

    public async Task<LeaseWorkerSideEffect?> Handle(WorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent,
        IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CancellationToken cancellationToken)
    {
        // Assumes the event answers the earliest incomplete execution. If every execution is
        // already complete, First throws InvalidOperationException.
        var leaseWorkerSideEffect = await DependencyActionExecutions.First(dae => !dae.IsComplete)
            .Handle(workerLeasedEvent,
                taskLog,
                processExecutionId,
                stepExecutionId,
                multiPackageStaticWorkerPoolLeaseKeyFeature,
                resilientWorkerLeaserExecutor,
                cancellationToken);

        if (leaseWorkerSideEffect is not null)
            return leaseWorkerSideEffect;

        // Resumes with the ids carried by the event, not the ids passed to Handle.
        return await Execute(resilientWorkerLeaserExecutor, taskLog, workerLeasedEvent.ProcessExecutionId, workerLeasedEvent.StepExecutionId, cancellationToken);
    }

    async Task<LeaseWorkerSideEffect?> Execute(IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
        ITaskLog taskLog,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CancellationToken cancellationToken)
    {
        // Stops at the first execution that needs a lease and returns its request. Later
        // executions are not started until that lease is handled.
        foreach (var dependencyActionExecution in DependencyActionExecutions.Where(dae => !dae.IsComplete))
        {
            var leaseWorkerSideEffect = await dependencyActionExecution.Execute(taskLog,
                processExecutionId,
                stepExecutionId,
                multiPackageStaticWorkerPoolLeaseKeyFeature,
                resilientWorkerLeaserExecutor,
                cancellationToken);

            if (leaseWorkerSideEffect is not null)
                return leaseWorkerSideEffect;
        }

        // Executions whose GetResult is null are dropped. For example, three executions with one
        // null result give a Result of two entries.
        Result = DependencyActionExecutions.Select(x => x.GetResult())
            .Where(s => s is not null)
            .Select(s => s!)
            .ToImmutableList();

        return null;
    }

    public static async Task<IReadOnlyList<DependencyRequiredByAction>> LeaseWorkersV1Adaptor(IResilientWorkerLeaserExecutor resilientWorkerLeaserExecutor,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle multiPackageStaticWorkerPoolLeaseKeyFeature,
        ExecutionPlan plan,
        IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependenciesRequiredByActionsBeforeLeasing,
        ITaskLog stepTaskLog,
        IFeedDtoRepository feedDtoRepository,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Creates placeholder ids so the message-based methods can run outside a real process
        // execution. The Guid makes each call's process id different.
        var dummyProcessExecutionId = $"dummy-process-execution-id-{Guid.NewGuid()}".ToProcessExecutionId();
        var dummyStepExecutionId = new StepExecutionId();

        var packageWorkerLeasingExecution = new PackageWorkerLeasingExecution(multiPackageStaticWorkerPoolLeaseKeyFeature);

        // Request Leases
        var leaseWorkerSideEffect = await packageWorkerLeasingExecution.LeaseWorkers(resilientWorkerLeaserExecutor, dependenciesRequiredByActionsBeforeLeasing, stepTaskLog, dummyProcessExecutionId, dummyStepExecutionId, cancellationToken);
        // The first delegate performs a lease request inside a unit of work and returns the
        // resulting event. The second delegate turns that event into the next lease request, or
        // null once leasing is done.
        await V2ToV1MessageRoutingAdaptor.RouteMessages(leaseWorkerSideEffect,
            async (leaseWorkerSideEffect) => await unitOfWorkExecutor.Execute<WorkerLeaserForSideEffects, IEvent>(async (workerLeaserIntegrator, ct) => await workerLeaserIntegrator.LeaseWorker(leaseWorkerSideEffect, stepTaskLog, ct), cancellationToken, nameof(LeaseWorkersV1Adaptor)),

            // Handle Lease Event
            async (e) =>
            {
                switch (e)
                {
                    case WorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent:
                        return await packageWorkerLeasingExecution.Handle(workerLeasedEvent,
                            resilientWorkerLeaserExecutor,
                            stepTaskLog,
                            dummyProcessExecutionId,
                            dummyStepExecutionId,
                            cancellationToken);

                    case WorkerLeasingFailedServiceBusEvent failed:
                        // A failed lease ends the whole operation with a controlled failure that
                        // carries the leaser's error message.
                        throw new ControlledFailureException(failed.ErrorMessage);

                    default:
                        // Any other event type is logged and then treated as a fatal error.
                        logger.Error("Unexpected event type: {EventType}", e.GetType());
                        throw new Exception($"Unexpected event {e.GetType()}");
                }
            }, cancellationToken);

        // Holds the results gathered on the last pass of Execute, or stays empty if that pass
        // never finished.
        return packageWorkerLeasingExecution.Result;
    }
}
