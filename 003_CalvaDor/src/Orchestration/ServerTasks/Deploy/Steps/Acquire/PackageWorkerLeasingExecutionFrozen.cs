/*
 * Drives worker leasing for package dependencies one lease at a time, as a state machine fed by
 * service bus events. LeaseWorkers turns each dependency into a DependencyActionExecutionFrozen
 * and runs Execute, which returns the first lease side effect that any incomplete entry asks for.
 * The caller performs that side effect and feeds the resulting success event back through Handle,
 * which resumes the same scan. When no entry asks for anything, Execute fills Result and returns
 * null. LeaseWorkersV1AdaptorFrozen connects this loop to a unit of work and message routing for
 * callers that need only the final list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.V1Adaptor;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Workers;
using Octopus.Shared;
using NServiceBus;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

/// <summary>
/// This is a frozen code version of the CalvaDor/ExecutionsV2/Steps/Executions/HandlePackagesExecution.cs, since
/// the V1 and V2 executions will be different.
/// </summary>
public class PackageWorkerLeasingExecutionFrozen
{
    /// <summary>
    /// Entries keep the input order, and that order decides which dependency is leased first and
    /// which entry receives each event.
    /// </summary>
    public List<DependencyActionExecutionFrozen> DependencyActionExecutions { get; private set; } = new List<DependencyActionExecutionFrozen>();
    /// <summary>
    /// Stays an empty array until Execute finds no more work, so reading it early yields no
    /// dependencies.
    /// </summary>
    public IReadOnlyList<DependencyRequiredByAction> Result { get; private set; } = Array.Empty<DependencyRequiredByAction>();

    public async Task<LeasePackageWorkerSideEffect?> LeaseWorkers(IWorkerLeaserExecutor workerLeaserExecutor,
                                                                  IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependenciesRequiredByActionsBeforeLeasings,
                                                                  ITaskLog taskLog,
                                                                  ProcessExecutionId processExecutionId,
                                                                  StepExecutionId stepExecutionId,
                                                                  CancellationToken cancellationToken)
    {
        // Replaces any entries from an earlier call with one entry per dependency, in the same
        // order.
        DependencyActionExecutions = dependenciesRequiredByActionsBeforeLeasings.Select(DependencyActionExecutionFrozen.Create).ToList();
        return await Execute(workerLeaserExecutor, taskLog, processExecutionId, stepExecutionId, cancellationToken);
    }
    
    public async Task<LeasePackageWorkerSideEffect?> Handle(PackageWorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent,
                                                            IWorkerLeaserExecutor workerLeaserExecutor,
                                                            ITaskLog taskLog,
                                                            ProcessExecutionId processExecutionId,
                                                            StepExecutionId stepExecutionId,
                                                            CancellationToken cancellationToken)
    {
        // The event goes to the first entry whose IsComplete is false, and First throws
        // InvalidOperationException if every entry is already complete.
        var dependencyActionExecutionThatWasLeased = await DependencyActionExecutions
                                                           .First(dae => dae.IsComplete == false)
                                                           .Handle(workerLeasedEvent, 
                                                                   taskLog,
                                                                   processExecutionId,
                                                                   stepExecutionId,
                                                                   workerLeaserExecutor,
                                                                   cancellationToken);

        // A non-null result means that entry still needs another lease, so it is returned before
        // any later entry is started.
        if (dependencyActionExecutionThatWasLeased is not null)
        {
            return dependencyActionExecutionThatWasLeased;
        }

        // Otherwise scanning resumes over the remaining incomplete entries, using the ids carried
        // by the event rather than the method's parameters.
        return await Execute(workerLeaserExecutor, taskLog, workerLeasedEvent.ProcessExecutionId, workerLeasedEvent.StepExecutionId, cancellationToken);
    }

    private async Task<LeasePackageWorkerSideEffect?> Execute(IWorkerLeaserExecutor workerLeaserExecutor,
                                                              ITaskLog taskLog,
                                                              ProcessExecutionId processExecutionId,
                                                              StepExecutionId stepExecutionId,
                                                              CancellationToken cancellationToken)
    {
        // Entries are asked in list order and the loop stops at the first side effect, so at most
        // one lease request is returned per call.
        foreach (var dae in DependencyActionExecutions.Where(dae => dae.IsComplete == false))
        {
            var dependencyActionExecutionThatWasLeased = await dae.Execute(taskLog, processExecutionId, stepExecutionId, workerLeaserExecutor, cancellationToken);
            if (dependencyActionExecutionThatWasLeased is not null)
            {
                return dependencyActionExecutionThatWasLeased;
            }
        }

        // Reached only when every incomplete entry returned null. Entries whose GetResult is null
        // are dropped, so three dependencies with one null result give a Result of two items.
        Result = DependencyActionExecutions
                 .Select(x => x.GetResult())
                 .Where(s => s is not null)
                 .Select(s => s!)
                 .ToImmutableList();
        // Null tells the caller that no further lease is needed.
        return null;
    }

    public static async Task<IReadOnlyList<DependencyRequiredByAction>> LeaseWorkersV1AdaptorFrozen(IWorkerLeaserExecutor workerLeaserExecutor,
                                                                                                    IUnitOfWorkExecutor unitOfWorkExecutor,
                                                                                                    ExecutionPlan plan,
                                                                                                    IReadOnlyList<DependencyRequiredByActionBeforeLeasing> dependenciesRequiredByActionsBeforeLeasing,
                                                                                                    ITaskLog stepTaskLog,
                                                                                                    IFeedDtoRepository feedDtoRepository,
                                                                                                    ILogger logger,
                                                                                                    CancellationToken cancellationToken)
    {
        // This one pair of generated ids, with a fresh Guid in the process id, is passed to
        // LeaseWorkers and to every Handle call in this method.
        var dummyProcessExecutionId = $"dummy-process-execution-id-{Guid.NewGuid()}".ToProcessExecutionId();
        var dummyStepExecutionId = new StepExecutionId();
        
        var packageWorkerLeasingExecution = new PackageWorkerLeasingExecutionFrozen();
        // The side effect from LeaseWorkers is the starting message, and null means nothing needed
        // leasing. The first delegate performs a side effect and yields an event, and the second
        // turns an event into the next side effect.
        await V2ToV1MessageRoutingAdaptor.RouteMessages(await packageWorkerLeasingExecution.LeaseWorkers(workerLeaserExecutor, dependenciesRequiredByActionsBeforeLeasing, stepTaskLog, dummyProcessExecutionId, dummyStepExecutionId, cancellationToken),
              leaseWorkerSideEffect =>
                             {
                                 // Each lease request runs inside unitOfWorkExecutor.Execute
                                 // through WorkerLeaserForSideEffects, labelled with this method's
                                 // name.
                                 return unitOfWorkExecutor.Execute<WorkerLeaserForSideEffects, IEvent>(async (workerLeaserIntegrator, ct) =>
                                                                   {
                                                                       return await workerLeaserIntegrator.LeasePackageWorker(leaseWorkerSideEffect, stepTaskLog, ct);
                                                                   }, cancellationToken, nameof(LeaseWorkersV1AdaptorFrozen));
                             },
                             async e =>
                             {
                                 switch (e)
                                 {
                                     case PackageWorkerLeasedSuccessfullyServiceBusEvent workerLeasedEvent:
                                         // A success event advances the state machine, and its
                                         // result is the next lease request or null when done.
                                         return await packageWorkerLeasingExecution.Handle(workerLeasedEvent,
                                                                                           workerLeaserExecutor,
                                                                                           stepTaskLog,
                                                                                           dummyProcessExecutionId,
                                                                                           dummyStepExecutionId,
                                                                                           cancellationToken);
                                     case PackageWorkerLeasingFailedServiceBusEvent workerLeasingFailedServiceBusEvent:
                                         // A leasing failure ends the run by throwing a
                                         // ControlledFailureException with the event's error
                                         // message.
                                         throw new ControlledFailureException(workerLeasingFailedServiceBusEvent.ErrorMessage);
                                     default:
                                         // Any other event type is logged and then raised as a
                                         // general exception.
                                         logger.Error("Unexpected event type: {EventType}", e.GetType());
                                         throw new Exception($"Unexpected event {e.GetType()}");
                                 }
                             },
                             cancellationToken);

        // Holds the collected results only if Execute reached its final branch during routing;
        // otherwise it is still the empty default.
        return packageWorkerLeasingExecution.Result;
    }
}
