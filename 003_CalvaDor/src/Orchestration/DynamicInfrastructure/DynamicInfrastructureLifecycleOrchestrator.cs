/*
 * Drives the health and removal side of a dynamic infrastructure lifecycle from two domain events.
 * When time passes, it loads the lifecycle's deployment target. If the target is gone, it marks
 * the lifecycle as target-removed. Otherwise it runs a machine health check inside a child
 * container scoped to the target's space, then marks the lifecycle healthy or unhealthy; both
 * paths end by saving the lifecycle. When the lifecycle is terminated, it deletes the deployment
 * target through the mediator if the target still exists. The nested LongRunningTask is the task
 * context registered in that child container for the duration of the health check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NodaTime;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.DynamicInfrastructure;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;
using Serilog;
using ServerTaskId = CalvaDor.MessageContracts.Features.ServerTasks.ServerTaskId;

namespace CalvaDor.Orchestration.DynamicInfrastructure;

public class DynamicInfrastructureLifecycleOrchestrator : IHandleDomainEvent<DynamicInfrastructureLifecycleTimePassedDomainEvent>,
    IHandleDomainEvent<DynamicInfrastructureLifecycleTerminatedDomainEvent>
{
    readonly IDocumentStore<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId> dynamicInfrastructureTargetDocumentStore;
    readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly ILogger logger;
    readonly ITaskLogFactory taskLogFactory;
    readonly ILifetimeScope lifetimeScope;
    readonly ITaskLogStack taskLogStack;
    readonly IMediator mediator;

    public DynamicInfrastructureLifecycleOrchestrator(
        IDocumentStore<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId> dynamicInfrastructureTargetDocumentStore,
        IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        ILogger logger,
        ITaskLogFactory taskLogFactory,
        ILifetimeScope lifetimeScope,
        ITaskLogStack taskLogStack,
        IMediator mediator)
    {
        this.dynamicInfrastructureTargetDocumentStore = dynamicInfrastructureTargetDocumentStore;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.logger = logger;
        this.taskLogFactory = taskLogFactory;
        this.lifetimeScope = lifetimeScope;
        this.taskLogStack = taskLogStack;
        this.mediator = mediator;
    }
    
    public async Task Handle(DynamicInfrastructureLifecycleTimePassedDomainEvent e, CancellationToken cancellationToken)
    {
        var lifecycle = e.Lifecycle;

        // The task log is keyed by the lifecycle's correlation id, and its scope spans the whole
        // handler, including the final store update, so every path through the check runs inside
        // it.
        var taskLog = taskLogFactory.Create(lifecycle.GetCorrelationId());

        using (taskLogStack.BeginScope(taskLog.CorrelationId.ToCorrelationId()))
        {
            var target = await deploymentTargetDocumentStore.GetOrNullAsync(lifecycle.DeploymentTargetId, cancellationToken);

            if (target == null)
            {
                // A missing target is not an error here; the lifecycle is told the target was
                // removed and is still saved below.
                logger.Verbose("Checking health of dynamic infrastructure target with id {LifecycleDeploymentTargetId} but it doesn't exist, stopping further infrastructure lifecycle checks", lifecycle.DeploymentTargetId);

                lifecycle.TargetRemoved();
            }
            else
            {
                // UnhealthyCheckCount is logged plus one because this check has not been counted
                // yet; with two earlier unhealthy checks and a maximum of five, this reads "check
                // 3 of 5".
                logger.Verbose("Checking health of dynamic infrastructure target {LifecycleDeploymentTargetName}, check {LifecycleUnhealthyCheckCount} of {LifecycleMaxUnhealthyCheckCount}", target.Name, lifecycle.UnhealthyCheckCount + 1, lifecycle.MaxUnhealthyCheckCount);

                var collator = new HealthResultCollator();

                // The child scope registers the server task id derived from the lifecycle id, a
                // LongRunningTask, WorkerLeases and the task name "Health" for the services
                // resolved during the check. The task's cancellation source is linked to the
                // handler's token, so cancelling the handler also cancels the task context.
                await using (var scope = lifetimeScope.BeginLifetimeScopeForSpace(target.SpaceId, builder =>
                {
                    builder.RegisterInstance(lifecycle.Id.Value.ToServerTaskId());
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    builder.RegisterInstance<ITaskContext>(new LongRunningTask(lifecycle.Id.Value, taskLog, cts));
                    builder.RegisterType<WorkerLeases>().As<IWorkerLeases>();
                    builder.Register(c => new TaskName("Health")).As<TaskName>();
                }))
                {
                    // The provider is chosen per target, and the check both runs and saves its
                    // result before the scope is disposed.
                    var summary = await scope
                        .Resolve<IMachineHealthProviderFactory>()
                        .Get(target)
                        .PerformHealthCheckWithMachinePolicyAndSaveResult(target, cancellationToken,
                            ExceptionHandling.TreatExceptionsAsErrors);

                    collator.Add(summary);
                }

                // The collator only ever holds the single summary added above, so this reflects
                // that one check.
                if (!collator.WasSuccessful())
                {
                    // The log line reads UnhealthyCheckCount after TargetUnhealthy, so it shows
                    // the count as it stands after that call, not the value logged before the
                    // check.
                    lifecycle.TargetUnhealthy();
                    logger.Information("Dynamic infrastructure target {LifecycleDeploymentTargetName} is unhealthy, have checked {LifecycleUnhealthyCheckCount} out of {LifecycleMaxUnhealthyCheckCount} times: {HealthCheckDetails}",
                        target.Name,
                        lifecycle.UnhealthyCheckCount,
                        lifecycle.MaxUnhealthyCheckCount,
                        string.Join(", ", collator.Results.Select(r => r.Details))
                    );
                }
                else
                {
                    // IsHealthy is read before TargetHealthy is called, so it still holds the
                    // previous state; a recovery is logged at Information and a steady healthy
                    // state only at Verbose.
                    if (!lifecycle.IsHealthy)
                    {
                        logger.Information("Dynamic infrastructure target {LifecycleDeploymentTargetName} is now healthy", target.Name);
                    }
                    else
                    {
                        logger.Verbose("Dynamic infrastructure target {LifecycleDeploymentTargetName} is healthy", target.Name);
                    }
                    lifecycle.TargetHealthy();
                }
            }

            // Runs after either branch, so whichever state change was made (removed, unhealthy or
            // healthy) is persisted.
            await dynamicInfrastructureTargetDocumentStore.Update(lifecycle, cancellationToken);
        }
    }

    public async Task Handle(DynamicInfrastructureLifecycleTerminatedDomainEvent e, CancellationToken cancellationToken)
    {
        var lifecycle = e.Lifecycle;
        var deploymentTargetId = lifecycle.DeploymentTargetId;

        var target = await deploymentTargetDocumentStore.GetOrNullAsync(deploymentTargetId, cancellationToken);

        // If the target is already gone, there is nothing to delete and the handler returns
        // without logging.
        if (target == null)
        {
            return;
        }

        logger.Information("Removing dynamic infrastructure target for {LifecycleDeploymentTargetId} as it is no longer available", deploymentTargetId);

        var command = new DeleteDeploymentTargetCommand(lifecycle.SpaceId, deploymentTargetId);

        // Exceptions from the delete command are logged and not rethrown, so the handler completes
        // normally even when removal fails.
        try
        {
            await mediator.Do<DeleteDeploymentTargetCommand, DeleteDeploymentTargetResponse>(command, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to remove dynamic infrastructure target {DeploymentTargetId}", deploymentTargetId);
        }
    }

    // This long running task is only here to be able to resolve the WorkerLeases instance
    public class LongRunningTask : ITaskContext, ICancellable, IPausable
    {
        /// <summary>
        /// The supplied cancellation source is wrapped in an OctoCancel, which both the token
        /// property and Cancel go through.
        /// </summary>
        public LongRunningTask(string taskId, ITaskLog taskLog, CancellationTokenSource cancellationTokenSource)
        {
            TaskId = taskId;
            this.taskLog = taskLog;
            cancel = new OctoCancel(cancellationTokenSource);
        }


        // Returns a token representing whether this operation has been cancelled by the CalvaDor.
        // The token will expire when the operation finishes.
        public CancellationToken CancellationToken => cancel.CancellationToken;

        public string TaskId { get; }

        readonly ITaskLog taskLog;
        readonly OctoCancel cancel;

        // This is called from the CalvaDor to stop the task
        public void Cancel()
        {
            Cancel(null);
        }

        /// <summary>
        /// The guard makes every call after the first cancellation return without logging. A null
        /// or empty reason gives the generic messages; for example, the reason "timeout" logs
        /// "Requesting cancellation due to timeout..." and passes "Canceled due to timeout..." to
        /// the cancel.
        /// </summary>
        public void Cancel(string? reason)
        {
            if (cancel.CancellationToken.IsCancellationRequested)
            {
                return; // Only cancel once
            }

            taskLog.Info(string.IsNullOrEmpty(reason) ? "Requesting cancellation..." : "Requesting cancellation due to " + reason + "...");
            cancel.Cancel(string.IsNullOrEmpty(reason) ? null : "Canceled due to " + reason + "...");
        }

        /// <summary>
        /// Sleeping returns at once, pausing does nothing and IsPaused is always false, so this
        /// context cannot be paused.
        /// </summary>
        public void SleepUnlessCancelled(TimeSpan fromSeconds) { } // noop

        public void Pause() { } // noop

        public bool IsPaused() => false;    
    }
}
