/*
 * Turns deployment-action and runbook-run-action messages into analytics events of type T. Each
 * public Build loads the execution record named in the message, then the process snapshot that
 * record points to. It then picks the resolved action whose Id equals the message's ActionId and
 * passes the execution, its id string, the message and the action to the abstract Build that
 * subclasses implement. A missing execution, process or action returns an empty list instead of
 * throwing. Subclasses share the Clock and the GetPropertyValue and IsLastPhase helpers.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public abstract class ActionInvokedAnalyticsEventBuilderBase<T> : IBuildAnalyticsEvents<DeploymentActionEvent, T>,
    IBuildAnalyticsEvents<RunbookRunActionEvent, T> where T : ActionInvokedAnalyticsEvent
{
    private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
    private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore;

    /// <summary>
    /// Protected and not readonly. It is set once in the constructor so subclasses can timestamp
    /// the events they build.
    /// </summary>
    protected IClock Clock;

    /// <summary>
    /// Called only after the execution, process and action lookups have all succeeded. The id
    /// argument is deployment.Id.Value for deployments and runbookRun.Id for runbook runs.
    /// </summary>
    protected abstract Task<IReadOnlyList<T>> Build(
        IExecution deployment,
        string id,
        CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.ActionEvent sourceEvent,
        DeploymentAction action,
        CancellationToken cancellationToken);

    protected ActionInvokedAnalyticsEventBuilderBase(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
        IClock clock
    )
    {
        this.deploymentProcessStore = deploymentProcessStore;
        this.deploymentStore = deploymentStore;
        this.runbookProcessStore = runbookProcessStore;
        this.runbookStore = runbookStore;
        this.projectStore = projectStore;
        this.lifecycleStore = lifecycleStore;
        Clock = clock;
    }

    public async Task<IReadOnlyList<T>> Build(DeploymentActionEvent sourceEvent,
        CancellationToken cancellationToken)
    {
        var deployment =
            await deploymentStore.GetOrNullAsync(
                sourceEvent.DeploymentId,
                cancellationToken);

        if (deployment == null)
        {
            return Array.Empty<T>();
        }

        // The process is looked up through the DeploymentProcessId stored on the deployment, not
        // through anything in the message.
        var deploymentProcess = await deploymentProcessStore.GetOrNullAsync(
            new DeploymentProcessDatabaseId(deployment.DeploymentProcessId),
            cancellationToken);

        if (deploymentProcess == null)
        {
            return Array.Empty<T>();
        }
        var action = GetAction(sourceEvent, deploymentProcess);

        // A message whose ActionId matches no resolved action in the process produces no events.
        return action == null ? Array.Empty<T>() : await Build(deployment, deployment.Id.Value, sourceEvent, action, cancellationToken);
    }

    public async Task<IReadOnlyList<T>> Build(RunbookRunActionEvent sourceEvent,
        CancellationToken cancellationToken)
    {
        var runbookRun =
            await runbookStore.GetOrNullAsync(
                sourceEvent.RunbookRunId,
                cancellationToken);

        if (runbookRun == null)
        {
            return Array.Empty<T>();
        }

        // Runbook runs point at their frozen process snapshot, so the action is resolved against
        // the process as it was captured for that run.
        var runbookProcess = await runbookProcessStore.GetOrNullAsync(
                                 new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId),
                                 cancellationToken);

        if (runbookProcess == null)
        {
            return Array.Empty<T>();
        }

        var action = GetAction(sourceEvent, runbookProcess);

        return action == null ? Array.Empty<T>() : await Build(runbookRun, runbookRun.Id, sourceEvent, action, cancellationToken);

    }

    /// <summary>
    /// Searches GetAllResolvedActions for an exact Id match. If several actions share the id, the
    /// first one wins; if none match, the result is null.
    /// </summary>
    private static DeploymentAction? GetAction(CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.ActionEvent sourceEvent, IProcess process)
    {
        return process.GetAllResolvedActions().Where(deploymentAction =>
            deploymentAction.Id == sourceEvent.ActionId).FirstOrDefault();
    }

    /// <summary>
    /// Returns string.Empty both when the key is absent and when the stored value has no value. For
    /// example, a missing key gives "", not null.
    /// </summary>
    protected string GetPropertyValue(DeploymentAction action, string key)
    {
        return action.Properties.TryGetValue(key, out var value) && value.HasValue  ? value.Value : string.Empty;
    }

    /// <summary>
    /// Delegates to the IsLastPhase extension on the execution, giving it the project and lifecycle
    /// stores it needs for the lookup.
    /// </summary>
    protected async Task<bool> IsLastPhase(IExecution deployment, CancellationToken cancellationToken)
    {
        return await deployment.IsLastPhase(projectStore, lifecycleStore, cancellationToken);
    }
}
