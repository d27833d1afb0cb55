/*
 * Runs a package retention side effect's Calamari commands in parallel, up to the side effect's
 * MaxParallelism, each dispatched in its own unit of work with its own task log. Commands are
 * first planned, which pairs each with a log created from its correlation id, and are then handed
 * to OctoParallel.ForEach. When an execution plan is given, each dispatch is also wrapped in
 * transient error detection and guidance. A transient failure on a deployment target that the
 * connectivity policy allows to be skipped is rethrown as TransientDeploymentTargetException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.ExecutionsV2.Integrations.PackageAcquisition
{
    public class IdempotentCalamariIntegrator : IIdempotentCalamariIntegrator
    {
        private readonly ITaskLogFactory taskLogFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public IdempotentCalamariIntegrator(ITaskLogFactory taskLogFactory, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }
        
        /// <summary>
        /// Select is deferred, so Plan runs and creates each task log only as ForEach enumerates
        /// the commands.
        /// </summary>
        public async Task HandleToCompletion(RunPackageRetentionSideEffect sideEffect, CancellationToken cancellationToken)
        {
            await OctoParallel.ForEach(
                    sideEffect.CalamariCommands.Select(Plan),
                    sideEffect.MaxParallelism,
                    (planned, ct) =>
                    {
                        var command = planned.WorkItem;
                        return ExecuteCommand(command, command.Machine, planned.TaskLog, ct);
                    }, taskLogFactory,
                    cancellationToken,
                    OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                    true)
                .ConfigureAwait(false);
        }
        
        /// <summary>
        /// A null plan falls back to the overload without guidance, since the guided path reads
        /// executionPlan.ConnectivityPolicy and passes the plan on.
        /// </summary>
        public async Task HandleToCompletion(RunPackageRetentionSideEffect sideEffect, ExecutionPlan executionPlan, CancellationToken cancellationToken)
        {
            if (executionPlan == null)
            {
                await HandleToCompletion(sideEffect, cancellationToken).ConfigureAwait(false);
                return;
            }

            await OctoParallel.ForEach(
                    sideEffect.CalamariCommands.Select(Plan),
                    sideEffect.MaxParallelism,
                    (planned, ct) =>
                    {
                        var command = planned.WorkItem;
                        return ExecuteCommandWithGuidanceAndTransientErrorDetection(command, command.Machine, executionPlan, executionPlan.ConnectivityPolicy, planned.TaskLog, ct);
                    }, taskLogFactory,
                    cancellationToken,
                    OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
                    true)
                .ConfigureAwait(false);
        }

        Planned<IdempotentCalamariCommand> Plan(IdempotentCalamariCommand command)
        {
            // Gives each command its own log, keyed by its correlation id, so commands running in
            // parallel write to separate logs.
            var taskLog = taskLogFactory.Create(command.CorrelationId);
            return new Planned<IdempotentCalamariCommand>(command, command.Name, taskLog);
        }
        
        private async Task ExecuteCommand(IdempotentCalamariCommand command, ExecutionsMachine executionsMachine, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Each dispatch runs in a fresh unit of work that resolves IAdHocActionDispatcher.
            await unitOfWorkExecutor.Execute<IAdHocActionDispatcher>(async (actionDispatcher, ct) =>
            {
                taskLog.Verbose($"Executing Calamari command: {command.ExecutionParameters.CalamariCommand}");
                await actionDispatcher.Dispatch(executionsMachine, new ActionHandlerCommandBuilder(context => context.CalamariCommand(command.ExecutionParameters)), taskLog, ct);
                taskLog.Verbose("Finished executing Calamari command");
            }, cancellationToken, "ExecuteCommand");
        }
        /// <summary>
        /// Public entry point for a single command against the command's own Machine, without
        /// guidance or transient handling.
        /// </summary>
        public async Task ExecuteCommand(IdempotentCalamariCommand command, ITaskLog taskLog, CancellationToken cancellationToken) 
        {
            await ExecuteCommand(command, command.Machine, taskLog, cancellationToken);
        }
        
        /// <summary>
        /// Nesting order matters: the unit of work supplies the services, transient error detection
        /// wraps guidance, and guidance wraps the dispatch. An exception from the dispatch
        /// therefore reaches guidance first and the transient detector after it.
        /// </summary>
        private async Task ExecuteCommandWithGuidanceAndTransientErrorDetection(IdempotentCalamariCommand command, ExecutionsMachine executionsMachine, ExecutionPlan executionPlan, Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy connectivityPolicy, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute<IGuidance, ITransientErrorDetectionExecutor, IMachineService, Core.Persistence.IReadOnlyDocumentStore<Core.Model.Machines.Machine, string>, Core.Model.Machines.IEndpointService>(async (guidance, transientErrorDetectionExecutor, machineService, machineDocumentStore, endpointService, ct1) =>
            {
                await transientErrorDetectionExecutor.Execute(async ct2 =>
                    {
                        await guidance.Execute(async ct3 =>
                        {
                            try
                            {
                                await ExecuteCommand(command, executionsMachine, taskLog, ct3);
                            }
                            catch (Exception e)
                            {
                                // Only deployment targets can become skippable; other machine
                                // kinds, and any non-transient error, fall through to the plain
                                // rethrow.
                                var octopusMachine = executionsMachine as ExecutionsDeploymentTarget;
                                if (octopusMachine != null)
                                {
                                    var transient = TargetTransientErrorDetectionStrategy.IsTransient(e);
                                    // Both conditions must hold: a transient error on a target
                                    // that the connectivity policy does not let be skipped is
                                    // rethrown unchanged.
                                    if (transient && await machineService.CanMachineBeSkippedDuringDeployment(octopusMachine, connectivityPolicy, cancellationToken))
                                    {
                                        // Wraps the original exception together with the failing
                                        // target machine.
                                        throw new TransientDeploymentTargetException(octopusMachine, e);
                                    }
                                }

                                // A bare throw keeps the original stack trace.
                                throw;
                            }
                        }, command.Name, false, taskLog, cancellationToken: ct2);
                    }, executionPlan, taskLog, ct1, (Core.Model.Machines.DeploymentTargets.DeploymentTarget)null);
            }, cancellationToken, "IdempotentCalamariCommand");
        }
    }
}
