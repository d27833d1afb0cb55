/*
 * Bundles what resuming one planned action needs: the step's resumption props, the planned action
 * and the step's task log. Most members read straight through to the wrapped StepExecutionProps,
 * so nothing is copied and each read reflects the wrapped objects at that moment. The
 * exclude-guidance callback and the deployment target are fixed to null.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record ActionResumptionExecutionProps(StepResumptionExecutionProps StepResumptionExecutionProps,
                                             PlannedAction PlannedAction,
                                             ITaskLog StepTaskLog) : IGuidanceExecutionProps,
                                                                     ITransientErrorDetectionExecutionProps
{
    public ITransientErrorDetectedHandler TransientErrorDetectedHandler => StepResumptionExecutionProps.StepExecutionProps.TransientErrorDetectedHandler;

    public ServerTaskId ServerTaskId => StepResumptionExecutionProps.StepExecutionProps.ServerTaskId;

    public SpaceId SpaceId => StepResumptionExecutionProps.StepExecutionProps.DeploymentPlan.Execution.SpaceId;

    public System.Action? CallbackOnExcludeGuidance => null;

    public BaseGuidanceInterruptionExecution.Factory GuidanceInterruptionExecutionFactory =>
        StepResumptionExecutionProps.StepExecutionProps.GuidanceInterruptionExecutionFactory;

    public NodaTime.IClock Clock => StepResumptionExecutionProps.StepExecutionProps.Clock;

    public Orchestration.ServerTasks.Deploy.ExecutionPlan ExecutionPlan =>
        StepResumptionExecutionProps.StepExecutionProps.DeploymentPlan;

    /// <summary>
    /// This correlation id comes from the step resumption's TaskLog, not from this record's own
    /// StepTaskLog parameter.
    /// </summary>
    public CorrelationId TaskLogForActionAndTargetCorrelationId => StepResumptionExecutionProps.TaskLog.CorrelationId.ToCorrelationId();

    public Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget? DeploymentTarget => null;

    public Extensibility.HostServices.Diagnostics.ITaskLogFactory TaskLogFactory =>
        StepResumptionExecutionProps.StepExecutionProps.TaskLogFactory;

    public MessageContracts.ServiceBus.TinyType.ProcessExecutionId ProcessExecutionId =>
        StepResumptionExecutionProps.StepExecutionProps.ProcessExecutionId;

    /// <summary>
    /// GetRelatedTo here, and IsMaintenanceModeEnabled below, are called again on every read, so
    /// the result reflects the guidance state at that time.
    /// </summary>
    public IReadOnlyCollection<string> RelatedDocumentIds => StepResumptionExecutionProps.StepExecutionProps.GuidanceState.GetRelatedTo();

    /// <summary>
    /// The action name and the required flag both come directly from the planned action.
    /// </summary>
    public string ActionName => PlannedAction.Name;

    public bool ActionIsRequiredToRun => PlannedAction.IsRequired;

    public bool GuidanceIsEnabled => StepResumptionExecutionProps.StepExecutionProps.GuidanceState.IsMaintenanceModeEnabled();
}
