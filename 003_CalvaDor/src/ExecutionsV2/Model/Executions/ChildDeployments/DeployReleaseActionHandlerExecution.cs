/*
 * Runs a deploy-release action as two child executions in sequence: one that creates the child
 * deployment and one that waits for it to finish. Start and each incoming message go first to the
 * create execution and, unless it failed, then to the wait execution, with both outcomes merged by
 * ExecutionOutcome.Aggregate. ProgressTaskState decides the final result once both parts report
 * completion: complete if the create step says not to wait, success with a log line, or a failure
 * naming how the child ended. DeployReleaseActionHandlerExecutionProps bundles the dispatcher
 * props with the external id and release metadata and exposes shortcuts to them.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class DeployReleaseActionHandlerExecution : ServerActionHandlerExecution
{
    public BaseCreateChildDeploymentExecution CreateChildDeploymentExecution { get; private set; }

    public BaseWaitForChildDeploymentExecution WaitForChildDeploymentExecution { get; private set; }

    /// <summary>
    /// Identifies this parent to the child's events: the props carry it, and the create and wait
    /// executions ignore events whose ExternalId differs.
    /// </summary>
    public ExternalServerTaskId ExternalId { get; private set; }

    /// <summary>
    /// Each instance built through the public constructor gets a new ExternalServerTaskId from this
    /// chained call.
    /// </summary>
    protected DeployReleaseActionHandlerExecution(ExternalServerTaskId externalId)
    {
        ExternalId = externalId;
    }

    public DeployReleaseActionHandlerExecution(Guid id, BaseCreateChildDeploymentExecution createChildDeploymentExecution, BaseWaitForChildDeploymentExecution waitForChildDeploymentExecution)
        : this(new ExternalServerTaskId())
    {
        Id = id;
        CreateChildDeploymentExecution = createChildDeploymentExecution;
        WaitForChildDeploymentExecution = waitForChildDeploymentExecution;
    }

    public static DeployReleaseActionHandlerExecution Create(
        BaseCreateChildDeploymentExecution createChildDeploymentExecution,
        BaseWaitForChildDeploymentExecution waitForChildDeploymentExecution)
    {
        return new(SequentialGuidValueGenerator.Single(), createChildDeploymentExecution, waitForChildDeploymentExecution);
    }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var deployReleaseProps = CreateProps(props);

        ExecutionOutcome createChildDeploymentOutcome = await CreateChildDeploymentExecution.Start(deployReleaseProps, executionCancellation);

        // A failed create step returns at once, so the wait execution is not started and nothing
        // is aggregated.
        if (createChildDeploymentOutcome.HasFailed)
            return createChildDeploymentOutcome;

        // When ShouldWait is false the event-based wait execution completes here, so a no-wait
        // action can finish within the same Start call.
        var waitOutcome = await WaitForChildDeploymentExecution.Start(deployReleaseProps, executionCancellation);
        var executionOutcome = ExecutionOutcome.Aggregate(createChildDeploymentOutcome, waitOutcome);

        return ProgressTaskState(executionOutcome, deployReleaseProps);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        var deployReleaseProps = CreateProps(props);

        // Every message is offered to the create execution first; it and the wait execution each
        // filter out messages that are not meant for them.
        ExecutionOutcome createChildDeploymentOutcome = await CreateChildDeploymentExecution.Handle(deployReleaseProps, message, executionCancellation);

        if (createChildDeploymentOutcome.HasFailed)
            return createChildDeploymentOutcome;

        var waitChildOutcome = await WaitForChildDeploymentExecution.Handle(deployReleaseProps, message, executionCancellation);
        var executionOutcome = ExecutionOutcome.Aggregate(createChildDeploymentOutcome, waitChildOutcome);

        return ProgressTaskState(executionOutcome, deployReleaseProps);
    }

    ExecutionOutcome ProgressTaskState(ExecutionOutcome executionOutcome, DeployReleaseActionHandlerExecutionProps props)
    {
        // Keeps the merged outcome while it has failed or while either part is still running; the
        // child's result is examined only when both report IsCompleted.
        if (executionOutcome.HasFailed || !CreateChildDeploymentExecution.IsCompleted || !WaitForChildDeploymentExecution.IsCompleted)
            return executionOutcome;

        // Without waiting there is no child outcome to judge, so the result is Complete with the
        // collected messages carried over.
        if (CreateChildDeploymentExecution.ShouldWait is false)
            return ExecutionOutcome.Complete()
                .WithMessages(executionOutcome.Messages.ToArray());

        if (WaitForChildDeploymentExecution.HasDeploymentSucceeded)
        {
            if (WaitForChildDeploymentExecution.HasWarningsOrErrors)
                props.TaskLogForActionAndTarget.Warn("Deployment" + props.OfReleaseDescription + " completed successfully (with warnings)");
            else
                props.TaskLogForActionAndTarget.Info("Deployment" + props.OfReleaseDescription + " completed successfully");
            // Success, with or without warnings, returns the merged outcome unchanged and only
            // adds a log line.
            return executionOutcome;
        }

        // Any other end, including a completion that recorded no outcome, becomes a failure;
        // aggregating with executionOutcome keeps the messages already gathered.
        var executionError = CreateExecutionError(props.OfReleaseDescription);

        return ExecutionOutcome.Aggregate(
            ExecutionOutcome.Failed(executionError),
            executionOutcome);
    }

    /// <summary>
    /// Checks failed, cancelled and timed out in that order, then falls back to a generic message;
    /// with description "v2" a cancelled child gives "Deployment of v2 was canceled. See the
    /// deployment task log for details."
    /// </summary>
    KnownExecutionError CreateExecutionError(string ofRelease)
    {
        if (WaitForChildDeploymentExecution.HasDeploymentFailed)
            return KnownExecutionError.CreateActivityFailedError("Deployment" + ofRelease + " failed. See the deployment task log for details.");

        if (WaitForChildDeploymentExecution.HasDeploymentBeenCancelled)
            return KnownExecutionError.CreateActivityFailedError("Deployment" + ofRelease + " was canceled. See the deployment task log for details.");

        if (WaitForChildDeploymentExecution.HasDeploymentTimedOut)
            return KnownExecutionError.CreateActivityFailedError("Deployment" + ofRelease + " timed out. See the deployment task log for details.");

        return KnownExecutionError.CreateActivityFailedError("Deployment" + ofRelease + " did not complete successfully. See the deployment task log for details.");
    }

    DeployReleaseActionHandlerExecutionProps CreateProps(DispatcherExecutionProps props)
    {
        // The create execution is passed as the IMayHaveReleaseMetadata, so ReleaseMetadata in
        // every props instance reads from it; props are rebuilt on each Start and Handle.
        return new(ExternalId, CreateChildDeploymentExecution, props);
    }
}

public record DeployReleaseActionHandlerExecutionProps(
    ExternalServerTaskId ExternalId,
    IMayHaveReleaseMetadata ReleaseMetadata,
    DispatcherExecutionProps DispatcherExecutionProps)
{
    public ActionCommand ActionCommand => DispatcherExecutionProps.ActionCommand;

    public BaseTagTesterFactory TagTesterFactory => DispatcherExecutionProps.StepExecutionProps.TagTesterFactory;

    public CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLog TaskLogForActionAndTarget => DispatcherExecutionProps.TaskLogForActionAndTarget;

    public ExecutionsDeploymentTarget DeploymentTarget => DispatcherExecutionProps.DeploymentTarget;

    public ServerTaskId ServerTaskId => DispatcherExecutionProps.ServerTaskId;

    public string? ReleaseDescription => ReleaseMetadata?.ReleaseDescription;

    public SpaceId SpaceId => ActionCommand.Deployment.SpaceId;

    /// <summary>
    /// A missing or whitespace-only description gives an empty string, so "Deployment" + this reads
    /// "Deployment" alone, or "Deployment of v2" for description "v2".
    /// </summary>
    public string OfReleaseDescription =>
        string.IsNullOrWhiteSpace(ReleaseDescription) ? string.Empty : " of " + ReleaseDescription;


    /// <summary>
    /// Formats an "of [releaseDescription](relativeWebUrl)" suffix for a deployment release
    /// description, appended to log messages to surface the child deployment. Falls back to
    /// plain "of releaseDescription" when no URL is available, and to an empty string when
    /// there is no release description.
    /// </summary>
    public string OfReleaseDescriptionWithMarkdownLink
    {
        get
        {
            var releaseDescription = ReleaseMetadata.ReleaseDescription;
            var childDeploymentWebUrl = ReleaseMetadata.ChildDeploymentWebUrl;

            if (String.IsNullOrEmpty(releaseDescription))
                return String.Empty;

            if (String.IsNullOrEmpty(childDeploymentWebUrl))
                return " of " + releaseDescription;

            return $" of [{releaseDescription}]({childDeploymentWebUrl})";
        }
    }
}
