/*
 * Pauses a deployment until Argo CD applications are reported healthy. Unless its feature toggle
 * is off at run time, it logs, evaluates the action's variables and maps them with the current UTC
 * time into interruption variables. It then asks the interruption service to create an
 * interruption for this action, deployment, tenant and task. When an id comes back, the id is
 * stored in the action context and the server task is paused. When no id is returned, the action
 * finishes without pausing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Tags;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class VerifyArgoCDApplicationHealthyActionHandler : IServerActionHandler
{
    /// <summary>
    /// This is the key under which the created interruption's id is stored in the action context.
    /// </summary>
    public const string InterruptionIdKey = "InterruptionId";

    private readonly ITaskContext task;
    private readonly TagTesterFactory tagTesterFactory;
    /// <summary>
    /// The space partition is Lazy, so it is resolved only when an interruption is actually
    /// created, not when the toggle is off.
    /// </summary>
    private readonly Lazy<ISpecificSpacePartition> spacePartition;
    private readonly VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle;
    private readonly InterruptionCreationForArgoCDApplicationSyncService interruptionCreationService;
    private readonly IClock clock;

    public VerifyArgoCDApplicationHealthyActionHandler(
        ITaskContext task,
        TagTesterFactory tagTesterFactory,
        Lazy<ISpecificSpacePartition> spacePartition,
        VerifyArgoCDApplicationHealthFeatureToggle verifyArgoCDApplicationHealthFeatureToggle,
        InterruptionCreationForArgoCDApplicationSyncService interruptionCreationService,
        IClock clock)
    {
        this.task = task;
        this.tagTesterFactory = tagTesterFactory;
        this.spacePartition = spacePartition;
        this.verifyArgoCDApplicationHealthFeatureToggle = verifyArgoCDApplicationHealthFeatureToggle;
        this.interruptionCreationService = interruptionCreationService;
        this.clock = clock;
    }

    public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // The toggle is checked again here, so a health-wait action already in a plan does nothing
        // if the toggle has since been turned off.
        if (!await verifyArgoCDApplicationHealthFeatureToggle.IsEnabled(cancellationToken)) return;

        taskLog.Info("Pausing the deployment while waiting for the Argo applications to become healthy");
        await CreateInterruption(command, taskLog, cancellationToken);
    }

    private async Task CreateInterruption(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var spaceId = spacePartition.Value.GetSpaceId<Interruption>();

        var variables = command.EvaluateVariables(tagTesterFactory);

        var interruptionVariables = BaseVerifyArgoCDApplicationHealthyActionHandlerExecution.MapToArgoCDApplicationSyncInterruptionVariablesDto(command, variables, clock.GetUtcTime());

        var interruptionId = await interruptionCreationService.CreateInterruption(spaceId,
            command.Action.ActionId, command.Action.Name,
            taskLog.CorrelationId.ToCorrelationId(), task.TaskId,
            command.Deployment.ProjectId, command.Deployment.EnvironmentId, command.Deployment.TenantId, command.Deployment.Id.Value,
            interruptionVariables,
            cancellationToken);

        // The id is stored before Pause, so the context already holds it once the task is paused.
        if (interruptionId != null)
        {
            command.Action.Context[InterruptionIdKey] = interruptionId;
            task.Pause();
        }
    }
}
