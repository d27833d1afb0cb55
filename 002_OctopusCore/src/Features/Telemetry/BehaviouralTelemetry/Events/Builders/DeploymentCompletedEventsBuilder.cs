/*
 * Turns a deployment event into at most one completed-deployment analytics event. Build first
 * checks that the event marks a completion. It then loads the deployment, project, lifecycle,
 * environment and process in turn, each lookup using an id from an earlier record, and returns an
 * empty list as soon as one is missing. From the enabled actions of the resolved process steps it
 * derives the step types, the retry and timeout flags, the action count and process template data,
 * and it queries monitors for the deployed machines. The event is stamped with the clock's current
 * UTC time, not a time carried by the source event.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.ExtensionMethods;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Observability;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class DeploymentCompletedEventsBuilder : IBuildAnalyticsEvents<DeploymentEvent, DeploymentCompletedAnalyticsEvent>
{
    private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore;
    private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    private readonly IReadOnlyDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorStore;
    private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
    private readonly IReadOnlyDocumentStore<Octopus.Core.Model.ProcessTemplates.ProcessTemplateVersion, Octopus.Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateVersionId> processTemplateVersionStore;
    private readonly IClock clock;

    public DeploymentCompletedEventsBuilder(
        IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Lifecycle, string> lifecycleStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IReadOnlyDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<Octopus.Core.Model.ProcessTemplates.ProcessTemplateVersion, Octopus.Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateVersionId> processTemplateVersionStore,
        IClock clock)
    {
        this.deploymentStore = deploymentStore;
        this.projectStore = projectStore;
        this.lifecycleStore = lifecycleStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.kubernetesMonitorStore = kubernetesMonitorStore;
        this.environmentStore = environmentStore;
        this.processTemplateVersionStore = processTemplateVersionStore;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<DeploymentCompletedAnalyticsEvent>> Build(DeploymentEvent source, CancellationToken cancellationToken)
    {
        // Events that are not completions give an empty list, so callers can pass every deployment
        // event through and simply get nothing for the rest.
        if (!source.IsDeploymentCompletionEvent())
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        var deployment = await deploymentStore.GetOrNullAsync(source.DeploymentId, cancellationToken);

        if (deployment is null)
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        // The project is needed only for its lifecycle id; if the project no longer exists, no
        // event is produced.
        var project = await projectStore.GetOrNullAsync(deployment.ProjectId.Value, cancellationToken);

        if (project is null)
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        var lifecycle = await lifecycleStore.GetOrNullAsync(project.LifecycleId, cancellationToken);

        if (lifecycle is null)
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        // Both phase flags come from where the deployment's environment sits among the project's
        // lifecycle phases.
        var isInFirstPhase = lifecycle.IsEnvironmentInFirstPhase(deployment.EnvironmentId);
        var isInLastPhase = lifecycle.IsEnvironmentInLastPhase(deployment.EnvironmentId);
        // Only the Redeployed event type counts as a redeployment; every other completion type
        // gives false.
        var isRedeployment = source.EventType == DeploymentEventType.Redeployed;

        var environment = await environmentStore.GetOrNullAsync(deployment.EnvironmentId.Value, cancellationToken);

        if (environment is null)
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        var deploymentProcess = await deploymentProcessStore.GetOrNullAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), cancellationToken);

        if (deploymentProcess is null)
        {
            return Array.Empty<DeploymentCompletedAnalyticsEvent>();
        }

        // Steps come from the resolved process rather than the raw step list, so the counts below
        // describe what the process resolves to.
        var resolvedSteps = deploymentProcess.GetResolvedSteps();

        // Disabled actions are dropped here, so every later flag and the action count describe
        // only enabled actions; each action stays paired with its step.
        var actions = resolvedSteps
                      .SelectMany(step => step.Actions
                                              .Where(z => z.Enabled)
                                              .Select(action => new { step, action }))
                      .ToList();

        // Distinct collapses repeats: three enabled actions of two types give a two-element array.
        var pluginStepTypesUsed = actions
                                  .Select(da => da.action.ActionType)
                                  .Distinct()
                                  .ToArray();

        var autoRetryUsed = actions.Any(a => a.action.HasAutoRetryEnabled());

        var timeoutUsed = actions.Any(a => a.action.HasTimeoutEnabled());

        // True when any monitor is registered on one of the machines this deployment went to,
        // checked as a query against the store; an empty machine list gives false.
        var kubernetesMonitorUsed = await kubernetesMonitorStore
                                          .Query()
                                          .Where(m => deployment.DeployedToMachineIds.Contains(m.MachineId.Value))
                                          .AnyAsync(cancellationToken);

        // Only the enabled actions are passed on, without their steps.
        var processTemplateAnalytics = await ProcessTemplateAnalyticsCollector.CollectProcessTemplateAnalytics(
            actions.Select(a => a.action),
            processTemplateVersionStore,
            cancellationToken);

        // The action count is the number of enabled actions across all steps, so two steps with
        // three and one enabled actions report four.
        return new[]
        {
            new DeploymentCompletedAnalyticsEvent(
                deployment.DeployedById.ToUserId(),
                clock.GetUtcTime(),
                deployment.ProjectId,
                deployment.Id,
                deployment.ReleaseId,
                deployment.EnvironmentId,
                environment.Type.ToString(),
                isRedeployment,
                isInFirstPhase,
                isInLastPhase,
                pluginStepTypesUsed,
                autoRetryUsed,
                timeoutUsed,
                kubernetesMonitorUsed,
                actions.Count,
                processTemplateAnalytics)
        };
    }
}
