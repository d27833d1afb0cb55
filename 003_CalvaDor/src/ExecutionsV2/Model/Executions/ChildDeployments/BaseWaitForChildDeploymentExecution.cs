/*
 * Tracks how a child deployment ended and turns child-deployment service bus events into state and
 * outgoing commands, as a base for executions that wait on a child. OnDeploymentCompleted maps
 * each completion event type to a ChildDeploymentOutcome, stores it in DeploymentOutcome, and
 * copies the event's output variables onto the parent's action command. The Has* properties read
 * that outcome and are null-safe, so all are false until a completion event is handled.
 * OnDeploymentInterrupted records the child task id on the release metadata and builds the command
 * that asks for a linked interruption on the parent.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public abstract class BaseWaitForChildDeploymentExecution : CompletableGenericExecution<DeployReleaseActionHandlerExecutionProps>
{
    protected BaseWaitForChildDeploymentExecution(Guid id)
    {
        Id = id;
    }

    /// <summary>
    /// A new instance made this way gets a freshly generated sequential Guid as its Id.
    /// </summary>
    protected BaseWaitForChildDeploymentExecution()
        : this(SequentialGuidValueGenerator.Single())
    {
    }

    [JsonProperty("_id")]
    public Guid Id { get; private set; }

    [JsonProperty("_dataVersion")]
    [JsonLegacyByteArrayDeserializationHelper]
    [ExcludeFromCodeCoverage]
    public byte[] DataVersion { get; private set; } = default!;

    /// <summary>
    /// Null until a handled completion event sets it; it carries JsonProperty, so it is written
    /// with the execution's serialized state along with Id and DataVersion.
    /// </summary>
    [JsonProperty]
    public ChildDeploymentOutcome? DeploymentOutcome { get; private set; }

    /// <summary>
    /// Also true for SucceededWithWarnings, because ChildDeploymentOutcome.IsSucceeded covers both
    /// success values.
    /// </summary>
    [JsonIgnore]
    public bool HasDeploymentSucceeded => DeploymentOutcome?.IsSucceeded == true;

    [JsonIgnore]
    public bool HasDeploymentBeenCancelled => DeploymentOutcome?.IsCancelled == true;

    [JsonIgnore]
    public bool HasDeploymentFailed => DeploymentOutcome?.IsFailed == true;

    [JsonIgnore]
    public bool HasDeploymentTimedOut => DeploymentOutcome?.IsTimedOut == true;

    [JsonIgnore]
    public bool HasWarningsOrErrors => DeploymentOutcome?.HasWarnings == true;

    protected void OnDeploymentCompleted(
        DeployReleaseActionHandlerExecutionProps props,
        IChildDeploymentCompletedServiceBusEvent childDeploymentCompletedServiceBusEvent)
    {
        // An event of any other completion type matches no case and leaves DeploymentOutcome as it
        // was; if it was still null, every Has* property stays false.
        switch (childDeploymentCompletedServiceBusEvent)
        {
            case ChildDeploymentCancelledServiceBusEvent cancelledEvent:
                DeploymentCancelled(props, cancelledEvent);
                break;
            case ChildDeploymentFailedServiceBusEvent failedEvent:
                DeploymentFailed(props, failedEvent);
                break;
            case ChildDeploymentSucceededServiceBusEvent succeededEvent:
                DeploymentSucceeded(props, succeededEvent);
                break;
            case ChildDeploymentTimedOutServiceBusEvent timedOutEvent:
                DeploymentTimedOut(props, timedOutEvent);
                break;
        }
    }

    void DeploymentCancelled(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentCancelledServiceBusEvent childDeploymentCancelledServiceBusEvent)
    {
        DeploymentOutcome = ChildDeploymentOutcome.Cancelled;
        // Output variables are captured for every outcome, not only success, so values the child
        // produced before being cancelled, failing or timing out still reach the parent action.
        CaptureOutputVariables(props, childDeploymentCancelledServiceBusEvent.OutputVariables);
    }

    void DeploymentFailed(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentFailedServiceBusEvent childDeploymentFailedServiceBusEvent)
    {
        DeploymentOutcome = ChildDeploymentOutcome.Failed;
        CaptureOutputVariables(props, childDeploymentFailedServiceBusEvent.OutputVariables);
    }

    void DeploymentSucceeded(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentSucceededServiceBusEvent childDeploymentSucceededServiceBusEvent)
    {
        // A successful child with warnings or errors gives SucceededWithWarnings, which
        // HasDeploymentSucceeded and HasWarningsOrErrors both then report as true.
        if (childDeploymentSucceededServiceBusEvent.HasWarningsOrErrors)
            DeploymentOutcome = ChildDeploymentOutcome.SucceededWithWarnings;
        else
            DeploymentOutcome = ChildDeploymentOutcome.Succeeded;

        CaptureOutputVariables(props, childDeploymentSucceededServiceBusEvent.OutputVariables);
    }

    void DeploymentTimedOut(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentTimedOutServiceBusEvent childDeploymentTimedOutServiceBusEvent)
    {
        DeploymentOutcome = ChildDeploymentOutcome.TimedOut;

        CaptureOutputVariables(props, childDeploymentTimedOutServiceBusEvent.OutputVariables);
    }

    /// <summary>
    /// Logs the pause, stores the child's server task id on the release metadata so later
    /// linked-interruption events can be matched to this child, and returns a command naming the
    /// parent deployment, the child and parent task ids, project, environment, tenant, the log's
    /// correlation id and the action name.
    /// </summary>
    protected static CreateLinkedInterruptionForChildDeploymentCommand OnDeploymentInterrupted(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentInterruptedServiceBusEvent childDeploymentInterruptedServiceBusEvent)
    {
        // With release description "v2" this logs "Deployment of v2 is paused for manual
        // intervention"; with no description it reads "Deployment is paused for manual
        // intervention".
        props.TaskLogForActionAndTarget.Info("Deployment" + props.OfReleaseDescription + " is paused for manual intervention");
        var execution = props.ActionCommand.Deployment;
        props.ReleaseMetadata.SetChildServerTaskId(childDeploymentInterruptedServiceBusEvent.ChildServerTaskId);
        return new CreateLinkedInterruptionForChildDeploymentCommand(childDeploymentInterruptedServiceBusEvent.SpaceId,
            "Child deployment" + props.OfReleaseDescriptionWithMarkdownLink + " requires manual intervention",
            execution.Id.ToDeploymentId(),
            childDeploymentInterruptedServiceBusEvent.ChildServerTaskId,
            childDeploymentInterruptedServiceBusEvent.ParentServerTaskId,
            execution.ProjectId,
            execution.EnvironmentId,
            execution.TenantId,
            props.TaskLogForActionAndTarget.CorrelationId.ToCorrelationId(),
            props.ActionCommand.Action.Name);
    }

    protected static void OnLinkedInterruptionForChildDeploymentCreated(DeployReleaseActionHandlerExecutionProps props,
        LinkedInterruptionForChildDeploymentCreatedServiceBusEvent linkedInterruptionCreatedMessage)
    {
        // Only an empty ChildInterruptionIds list produces output, a verbose log line; a non-empty
        // list changes nothing here.
        if (linkedInterruptionCreatedMessage.ChildInterruptionIds.Length == 0)
        {
            props.TaskLogForActionAndTarget.Verbose("Parent task does not have pending interruptions as no pending child task interruptions were found");
        }
    }

    /// <summary>
    /// Maps each OutputVariableDto with MapFromOutputVariableDtoToOutputVariable.Map and hands the
    /// whole array to ActionCommand.StoreOutputVariables with the tag tester factory and task log
    /// from props; an empty collection passes an empty array.
    /// </summary>
    static void CaptureOutputVariables(DeployReleaseActionHandlerExecutionProps props, IReadOnlyCollection<OutputVariableDto> outputVariableCollection)
    {
        var actionCommand = props.ActionCommand;
        BaseTagTesterFactory tagTesterFactory = props.TagTesterFactory;
        ITaskLog taskLogForActionAndTarget = props.TaskLogForActionAndTarget;
        var outputVariables = outputVariableCollection.Select(MapFromOutputVariableDtoToOutputVariable.Map).ToArray();

        actionCommand.StoreOutputVariables(outputVariables, tagTesterFactory, taskLogForActionAndTarget, null);
    }
}
