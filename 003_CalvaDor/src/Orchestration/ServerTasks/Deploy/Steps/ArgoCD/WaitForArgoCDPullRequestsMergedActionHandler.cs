/*
 * Pauses a deployment until pull requests created by an earlier action are merged. When the
 * feature toggle is on, it builds pull request entries from the action's custom properties and
 * evaluated variables and logs them. It then creates an interruption, stores the interruption's id
 * in the action context and pauses the task. If the toggle is off, or no pull requests result, it
 * returns without pausing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.Features.Tags;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Tasks;
using Octopus.FeatureToggles;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class WaitForArgoCDPullRequestsMergedActionHandler(ITaskContext taskContext, TagTesterFactory tagTesterFactory, InterruptionCreationForPullRequestCompletionService creationService, WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle) : IServerActionHandler
{
    /// <summary>
    /// Key in command.Action.Context that holds the created interruption's id value. It is written
    /// only when an interruption was actually created.
    /// </summary>
    public const string InterruptionIdKey = "InterruptionId";

    public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // With the toggle disabled, nothing is logged, validated or created, and the deployment
        // continues.
        if (!await waitForArgoCDPullRequestsFeatureToggle.IsEnabled(cancellationToken))
            return;

        await CreateInterruption(command, taskLog, cancellationToken);
    }

    private async Task CreateInterruption(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // A null CustomProperties also fails this pattern, so it throws the same
        // InvalidOperationException.
        if (command.CustomProperties is not ArgoCDActionCustomProperties customProperties)
            throw new InvalidOperationException($"The custom properties are not of type {nameof(ArgoCDActionCustomProperties)}");

        // Checked before variables are evaluated, so a missing name fails without any evaluation
        // work.
        if (command.Action.TriggeringActionName == null)
            throw new InvalidOperationException($"Action ({command.Action.ActionType}) must have a {nameof(command.Action.TriggeringActionName)}.");

        var variables = command.EvaluateVariables(tagTesterFactory);

        // The triggering action name and the evaluated variables together determine which pull
        // requests are listed.
        var pullRequestDtos = InterruptionPullRequestDtoBuilder.FromArgoCDActions(customProperties, command.Action.TriggeringActionName, variables);

        // With no pull requests, no interruption is created, no InterruptionId is stored in the
        // action context and the deployment is not paused.
        if (pullRequestDtos.Count == 0)
        {
            taskLog.Info("No pull requests were created, so there is nothing to wait for");
            return;
        }

        taskLog.Info("Pausing the deployment while waiting for the created pull requests to be merged:");
        // Each pull request is logged as a link whose text is its title and number and whose
        // target is its URI.
        foreach (var stepPullRequestDto in pullRequestDtos)
            taskLog.Info($"- [{stepPullRequestDto.PullRequestTitle} (#{stepPullRequestDto.PullRequestNumber})]({stepPullRequestDto.PullRequestUri})");

        // The interruption is scoped by the deployment's space, project, environment, tenant, id
        // and execution type, and is tied to this server task.
        var interruptionId = await creationService.CreateInterruption(command.Deployment.SpaceId, command.Action.Name, taskLog, taskContext.TaskId.ToServerTaskId(), command.Deployment.ProjectId, command.Deployment.EnvironmentId, command.Deployment.TenantId, command.Deployment.Id, command.Deployment.ExecutionType, pullRequestDtos, cancellationToken);

        // The id is stored before the pause, so it is already in the context when the deployment
        // is resumed.
        command.Action.Context[InterruptionIdKey] = interruptionId.Value;
        // The pause happens only after the interruption is created, so there is something to
        // resume from.
        taskContext.Pause();
    }
}
