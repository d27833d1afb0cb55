/*
 * Base for server actions that trigger an Argo CD sync, holding a Guid Id and a
 * TriggerArgoCDSyncExecutionId. Derived classes call CreateCommand, which looks up the action
 * named in TriggeringActionName. It reads that action's indexed output variables for gateway ids
 * and updated application names and packs them, with the mapped execution id and the task, space
 * and correlation ids, into a TriggerArgoCDSyncCommand. A missing triggering action name is
 * returned as an error Result rather than thrown.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public abstract class TriggerArgoCDSyncActionHandlerExecution : ServerActionHandlerExecution
    {
        /// <summary>
        /// The protected setter lets derived classes replace the id; CreateCommand maps whatever
        /// value is current into the command's external sync id.
        /// </summary>
        public TriggerArgoCDSyncExecutionId TriggerArgoCDSyncExecutionId { get; protected set; }

        protected TriggerArgoCDSyncActionHandlerExecution(Guid id, TriggerArgoCDSyncExecutionId executionId)
        {
            Id = id;
            TriggerArgoCDSyncExecutionId = executionId;
        }


        protected Result<TriggerArgoCDSyncCommand> CreateCommand(DispatcherExecutionProps props)
        {
            var correlationId = props.TaskLogForActionAndTargetCorrelationId;
            var actionWithSync = props.ActionCommand.Action.TriggeringActionName;

            // Without a triggering action there are no output variables to read, so the command
            // cannot be built and an activity-failed error is returned.
            if (actionWithSync == null)
            {
                return Result<TriggerArgoCDSyncCommand>.CreateError(
                    KnownExecutionError.CreateActivityFailedError(
                        $"Action ({props.ActionCommand.Action.ActionType}) must have a {nameof(Octopus.Variables.Special.SpecialVariables.Action.ArgoCD.Input.TriggeringActionName)}."));
            }

            var variables = props.EvaluateVariables();

            // Each string in the triggering action's gateway id output variable is converted into
            // a gateway id and collected into an array.
            var gatewayIds = variables
                .GetStrings(SpecialVariables.GetIndexedActionOutputVariable(actionWithSync,
                    SpecialVariables.Action.ArgoCD.Output.GatewayIds))
                .Select(id => id.ToArgoCDGatewayId())
                .ToArray();

            // Application names are copied as plain strings from the triggering action's output
            // variable.
            var updatedApplications = variables
                .GetStrings(SpecialVariables.GetIndexedActionOutputVariable(actionWithSync,
                    SpecialVariables.Action.ArgoCD.Output.UpdatedApplications)).ToArray();
            return Result<TriggerArgoCDSyncCommand>.CreateSuccess(
                new TriggerArgoCDSyncCommand(
                    MapFromTriggerArgoCDSyncExecutionIdToExternalArgoCDSyncId.Map(TriggerArgoCDSyncExecutionId),
                    props.ServerTaskId,
                    props.SpaceId,
                    correlationId,
                    gatewayIds,
                    updatedApplications));
        }
    }
}
