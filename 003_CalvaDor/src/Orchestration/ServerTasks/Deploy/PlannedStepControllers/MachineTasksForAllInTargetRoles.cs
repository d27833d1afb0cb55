/*
 * Builds the per-target planned log blocks for a step that runs on every deployment target in its
 * roles, and returns them with the action that drives them. All work happens inside one unit of
 * work. It picks the action whose machine selection is AllInTargetRoles, resolves that action's
 * handler, finds and maps the matching targets, and wraps each target in a future block. The
 * mapped targets are also recorded on the step. The chosen action is captured in a local so it can
 * be returned after the unit of work ends.
 */
using Autofac.Features.Indexed;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Variables;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    internal class MachineTasksForAllInTargetRoles(IUnitOfWorkExecutor unitOfWorkExecutor, BaseTagTesterFactory tagTesterFactory, IEndpointService endpointService)
        : IMachineTasksForAllInTargetRoles
    {
        public async Task<(IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>> machines, PlannedAction action)>
            GetMachineTasksForAllInTargetRoles(ExecutionPlan plan,
                                               BaseExecutionPlanner planner,
                                               PlannedStep step,
                                               ITaskLog stepTaskLog,
                                               ITaskLogFactory taskLogFactory,
                                               string workerName,
                                               IExecutionCancellation executionCancellation)
        {
            // Stays null until the unit-of-work lambda runs, and is assigned there so the caller
            // gets the same action the targets were found for.
            PlannedAction machineBasedAction = null;

            // First in the lambda throws InvalidOperationException when no action uses
            // AllInTargetRoles, which ends the whole call.
            var machines = await unitOfWorkExecutor.Execute<IDeploymentActionRegistry, IDeploymentTargetFinder, IIndex<string, IActionHandlerResolver>, Planned<ExecutionsDeploymentTarget>[]>(
                async (definitions, machineFinder, actionHandlerResolverFactory, ct) =>
                {
                    // Must have a machine-based action to run agsinst the machine targets for the given step.
                    machineBasedAction = step.Actions.First(a => MachineSelection.AllInTargetRoles == definitions.GetDefinition(a).GetMachineSelection(step, a));
                    var machineCriteria = planner.CreateDeploymentTargetCriteria(machineBasedAction);

                    // Resolved once through the "ProcessStepExecution" key and reused for every
                    // target below.
                    var actionHandler = await actionHandlerResolverFactory["ProcessStepExecution"].Resolve(machineBasedAction, ct);
                    // Materialised as an array so the same mapped instances go both to
                    // step.ForTargets and into the planned blocks.
                    var targets = (await machineFinder.FindAll(machineCriteria, ct))
                        .Select(m => CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(m, endpointService))
                        .ToArray();
                    var plannedTargets = targets
                        .Select(m =>
                        {
                            // The worker check runs only for single-action steps, and && skips it
                            // otherwise. For worker "W1" and target "Web01", a bound step is
                            // labelled "W1 on behalf of Web01"; any other step is labelled
                            // "Web01".
                            var bindsToStep = step.Actions.Count == 1 && WillExecuteOnAWorker(plan, machineBasedAction, actionHandler, m, tagTesterFactory);
                            return Planned.CreateFutureBlock(m, bindsToStep ? (workerName + " on behalf of " + m.Name) : m.Name, stepTaskLog, taskLogFactory);
                        }).ToArray();
                    step.ForTargets(targets);
                    return plannedTargets;
                }, executionCancellation.OperationCancellationToken, nameof(GetMachineTasksForAllInTargetRoles));

            return (machines, machineBasedAction);
        }

        /// <summary>
        /// Builds the variables for this action and target from the plan manifest, then asks the
        /// action whether it runs on a worker. An exception the action hands back is thrown here,
        /// so it aborts planning.
        /// </summary>
        static bool WillExecuteOnAWorker(
            ExecutionPlan plan,
            PlannedAction machineBasedAction,
            IActionHandler actionHandler,
            ExecutionsDeploymentTarget m,
            BaseTagTesterFactory tagTesterFactory)
        {
            var (privateWorkerExecution, throwable) = machineBasedAction.WillExecuteOnAWorker(actionHandler, m, new ImmutableVariableDictionary(plan.Manifest.GetVariableDefinitions(tagTesterFactory, machineBasedAction, m, null)));
            if (throwable != null)
            {
                throw throwable;
            }

            return privateWorkerExecution;
        }
    }
}
