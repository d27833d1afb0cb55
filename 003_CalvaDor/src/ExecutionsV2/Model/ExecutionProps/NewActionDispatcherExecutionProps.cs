/*
 * Bundles a dispatcher's execution props with a target manifest and factories for action executors
 * and offline drop operations. The IGuidanceExecutionProps members forward to
 * DispatcherExecutionProps or its StepExecutionProps. They are read on each access rather than
 * copied when the record is built. CreateServiceMessageProps joins resilient step services with
 * the action command and this record's manifest.
 */
using CalvaDor.ExecutionsV2.Model.Executions;
using static CalvaDor.ExecutionsV2.Model.Executions.BaseGuidanceInterruptionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    public record NewActionDispatcherExecutionProps(
        DispatcherExecutionProps DispatcherExecutionProps,
        TargetManifest TargetManifest,
        IActionExecutorExecutionFactory ActionExecutorExecutionFactory,
        IOfflineDropOperationExecutorFactory OfflineDropOperationExecutorFactory) : IGuidanceExecutionProps
    {
        public ITaskLogFactory TaskLogFactory => DispatcherExecutionProps.TaskLogFactory;
        public ServerTaskId ServerTaskId => DispatcherExecutionProps.ServerTaskId;
        /// <summary>
        /// The flag comes from the guidance state's maintenance-mode check, not from a separate
        /// guidance setting.
        /// </summary>
        public bool GuidanceIsEnabled => DispatcherExecutionProps.StepExecutionProps.GuidanceState.IsMaintenanceModeEnabled();
        /// <summary>
        /// Nullable: the space comes from the deployment plan's execution and may be absent.
        /// </summary>
        public SpaceId? SpaceId => DispatcherExecutionProps.StepExecutionProps.DeploymentPlan.Execution.SpaceId;
        public CorrelationId TaskLogForActionAndTargetCorrelationId => DispatcherExecutionProps.TaskLogForActionAndTargetCorrelationId;
        public Action? CallbackOnExcludeGuidance => DispatcherExecutionProps.CallbackOnExcludeGuidance;
        public Factory GuidanceInterruptionExecutionFactory => DispatcherExecutionProps.GuidanceInterruptionExecutionFactory;
        public IReadOnlyCollection<string> RelatedDocumentIds => DispatcherExecutionProps.RelatedDocumentIds;
        public string ActionName => DispatcherExecutionProps.ActionName;
        public bool ActionIsRequiredToRun => DispatcherExecutionProps.ActionIsRequiredToRun;
        /// <summary>
        /// Each call builds a new ServiceMessageProps, pairing the dispatcher's ActionCommand with
        /// this record's TargetManifest. The converter provider is reached through
        /// GetResilientStepExecutionPropsOrThrow, so this call depends on the step props offering
        /// that resilient form.
        /// </summary>
        public ServiceMessageProps CreateServiceMessageProps()
        {
            return new ServiceMessageProps(
                DispatcherExecutionProps.StepExecutionProps.GetResilientStepExecutionPropsOrThrow().ServicesResolvedFromContainer.ServiceMessageConverterProvider,
                DispatcherExecutionProps.ActionCommand,
                TargetManifest);
        }
    }
}
