/*
 * Extension methods on ActionCommand that publish where an action ran and build the task execution
 * context for it. The first method writes three execution-context output variables through the
 * command's own storage and rethrows any error that storage reports. The second picks a deployment
 * or runbook-run context from the command's execution type. It copies the shared identifiers and
 * the sensitive values of the given variable collection into that context.
 */
#nullable enable
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public static class ActionCommandExtensionMethods
    {
        public static void ContributeExecutionContextOutputVariablesForAction(
            this ActionCommand command,
            string executionLocation,
            Octopus.Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget? target,
            Octopus.Core.ExecutionsV2.Machines.ExecutionsWorker? executionsWorker,
            ITaskLog taskLog,
            BaseTagTesterFactory tagTesterFactory)
        {

            // All three variables are stored with false as the third argument. Without a worker,
            // the worker id is null and IsDynamicWorker is "False". With a dynamic worker,
            // IsDynamicWorker is "True", the text that bool.ToString gives.
            var outputVariables = new[]
                              {
                                  new OutputVariable(SpecialVariables.Action.ExecutionContext.Location, executionLocation, false),
                                  new OutputVariable(SpecialVariables.Action.ExecutionContext.WorkerId, executionsWorker?.Id, false),
                                  new OutputVariable(SpecialVariables.Action.ExecutionContext.IsDynamicWorker, (executionsWorker != null && executionsWorker.IsDynamicWorker).ToString(), false),
                              };
            // StoreOutputVariables reports failure as a returned exception rather than throwing,
            // so a non-null result is thrown here to stop the action.
            var ex = command.StoreOutputVariables(outputVariables, tagTesterFactory, taskLog, target);
            if (ex != null)
            {
                throw ex;
            }
        }

        public static ITaskExecutionContext ToTaskExecutionContext(this ActionCommand command,
            Octopus.Variables.VariableCollection variableCollection)
        {
            //this can be empty, but that's ok, we don't want to redact that too much
            var sensitiveValues = new SensitiveStringArray(variableCollection.GetSensitiveValues());
            ITaskExecutionContext? taskExecutionContext;
            // Both branches pass the same task, project, environment, action, tenant, machine and
            // space values; only the id type and the context class differ. Any other execution
            // type throws instead of returning a null context.
            switch (command.Deployment.ExecutionType)
            {
                case ExecutionType.Deployment:
                    taskExecutionContext = new DeploymentTaskExecutionContext(command.Deployment.Id.ToDeploymentId(),
                        command.Deployment.TaskId.ToServerTaskId(), command.Deployment.ProjectId, command.Deployment.EnvironmentId,
                        command.Action.ActionId.ToDeploymentActionId(), command.Deployment.TenantId, command.Action.MachineId.ToMachineId(),
                        command.Deployment.SpaceId,
                        sensitiveValues);
                    break;
                case ExecutionType.RunbookRun:
                    // For runbook runs, the deployment id is converted into a runbook run id
                    // before the context is built.
                    var runbookRunId = command.Deployment.Id.ToRunbookRunId().ToRunbookRunId();
                    taskExecutionContext = new RunbookRunTaskExecutionContext(runbookRunId,
                        command.Deployment.TaskId.ToServerTaskId(), command.Deployment.ProjectId, command.Deployment.EnvironmentId,
                        command.Action.ActionId.ToDeploymentActionId(),
                        command.Deployment.TenantId, command.Action.MachineId.ToMachineId(),
                        command.Deployment.SpaceId,
                        sensitiveValues);

                    break;
                default:
                    throw new Exception("Unexpected Deployment type found when creating DeploymentTaskExecutionContext");
            }

            return taskExecutionContext;
        }
    }
}
