/*
 * Gathers everything one action dispatch needs into an immutable record: the step context it came
 * from, the step, machine and action ids, the action command, three correlation ids, and the
 * deployment target or worker. Most members forward to StepExecutionProps, so values such as the
 * clock, plan, space and delay factory are read from the step context on each access rather than
 * stored here. Task logs are built from the factory and a correlation id each time they are read.
 * The transient-error and guidance interfaces it implements let those behaviours read the same
 * context.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octostache;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public record DispatcherExecutionProps(StepExecutionProps StepExecutionProps,
                                           StepExecutionId StepExecutionId,
                                           MachineExecutionId MachineExecutionId,
                                           ActionExecutionId ActionExecutionId,
                                           ActionCommand ActionCommand,
                                           IActionHandlerResolver ActionHandlerResolver,
                                           CorrelationId RootCorrelationId,
                                           CorrelationId InContextCorrelationId,
                                           CorrelationId TaskLogForActionAndTargetCorrelationId,
                                           ExecutionsDeploymentTarget? DeploymentTarget,
                                           MachineId? DeploymentTargetOnBehalfOfId,
                                           Action CallbackOnExcludeGuidance,
                                           string? WorkerName)
        : ITransientErrorDetectionExecutionProps,
          IGuidanceExecutionProps
    {
        public ITaskLogFactory TaskLogFactory => StepExecutionProps.TaskLogFactory;

        public ITransientErrorDetectedHandler TransientErrorDetectedHandler => StepExecutionProps.TransientErrorDetectedHandler;

        public NodaTime.IClock Clock => StepExecutionProps.Clock;

        public ExecutionPlan ExecutionPlan => StepExecutionProps.DeploymentPlan;

        public string? PlannedActionId => ActionCommand.Action.ActionId;

        /// <summary>
        /// Guidance counts as enabled when the step's guidance state reports maintenance mode on.
        /// </summary>
        public bool GuidanceIsEnabled => StepExecutionProps.GuidanceState.IsMaintenanceModeEnabled();

        public BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory => StepExecutionProps.GuidanceInterruptionExecutionFactory;

        /// <summary>
        /// Each read calls TaskLogFactory.Create again, so callers that log several times can keep
        /// the returned log instead of reading the property repeatedly.
        /// </summary>
        public ITaskLog TaskLogForActionAndTarget => TaskLogFactory.Create(TaskLogForActionAndTargetCorrelationId);

        public ServerTaskId ServerTaskId => StepExecutionProps.ServerTaskId;

        /// <summary>
        /// The space comes from the deployment plan's execution, not from a field of this record.
        /// </summary>
        public SpaceId SpaceId => StepExecutionProps.DeploymentPlan.Execution.SpaceId;

        public IDelayExecutionFactory DelayExecutionFactory => StepExecutionProps.DelayExecutionFactory;

        public ITaskLog RootTaskLog => TaskLogFactory.Create(RootCorrelationId);

        /// <summary>
        /// These are the document ids the guidance state reports as related to this execution.
        /// </summary>
        public IReadOnlyCollection<string?> RelatedDocumentIds => StepExecutionProps.GuidanceState.GetRelatedTo();

        public string? ActionName => ActionCommand.Action.Name;

        public bool ActionIsRequiredToRun => ActionCommand.Action.IsRequired;

        /// <summary>
        /// Uses the null-forgiving operator, so TagTesterFactory must be set on the step context
        /// before this is called; DeploymentTarget may be null here.
        /// </summary>
        public VariableDictionary EvaluateVariables() => ActionCommand.EvaluateVariables(StepExecutionProps.TagTesterFactory!, DeploymentTarget);

        /// <summary>
        /// With executeOnDeploymentTarget true, the target is used only if it is an
        /// ExecutionsMachine; a null target or a failed cast throws. With false, the worker is used
        /// and a null worker throws. For example, (false, null) always ends in
        /// InvalidExecutionStateException.
        /// </summary>
        public ExecutionsMachine GetMachineToExecuteOnOrThrow(bool executeOnDeploymentTarget, ExecutionsWorker? executionsWorker) =>
            (executeOnDeploymentTarget
                 ? DeploymentTarget as ExecutionsMachine
                 : executionsWorker)
            ?? throw new InvalidExecutionStateException("We must have either deployment target or worker at this stage of the execution");
    }
}
