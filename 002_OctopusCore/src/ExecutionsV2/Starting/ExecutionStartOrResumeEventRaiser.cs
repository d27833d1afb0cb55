/*
 * Publishes the event that marks a deployment or runbook run as starting or resuming. The
 * wasResumed flag picks the event type in both methods, and each builds its event from the ids it
 * is given and hands it to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DomainEvents;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.ExecutionsV2.Starting;

public class ExecutionStartOrResumeEventRaiser
{
    private readonly IMediator mediator;

    public ExecutionStartOrResumeEventRaiser(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// false raises ServerTaskQueued and true raises ServerTaskResumed, both through the mediator's
    /// deployment event helper.
    /// </summary>
    public async Task RaiseDeploymentEvent(bool wasResumed, DeploymentId deploymentId, CorrelationId serverTaskCorrelationId, CancellationToken cancellationToken)
    {
        var eventType = wasResumed ? DeploymentEventType.ServerTaskResumed : DeploymentEventType.ServerTaskQueued;
        await mediator.RaiseDeploymentEvent(eventType, deploymentId, serverTaskCorrelationId, cancellationToken);
    }

    /// <summary>
    /// false gives RunbookRunStarted and true gives RunbookRunResumed. The tenant is set through
    /// the initializer and may stay null.
    /// </summary>
    public async Task RaiseRunbookRunEvent(
        bool wasResumed,
        SpaceId spaceId,
        ProjectId projectId,
        RunbookId runbookId,
        RunbookRunId runbookRunId,
        DeploymentEnvironmentId environmentId,
        TenantId? tenantId,
        CorrelationId serverTaskCorrelationId,
        CancellationToken cancellationToken)
    {
        var runbookRunEventType = wasResumed
            ? RunbookRunEventType.RunbookRunResumed
            : RunbookRunEventType.RunbookRunStarted;

        var deploymentIdEvent = new RunbookRunEventV2(
            spaceId,
            projectId,
            runbookId,
            runbookRunId,
            environmentId,
            serverTaskCorrelationId,
            runbookRunEventType)
            {
                TenantId = tenantId
            };

        await mediator.Publish(deploymentIdEvent, cancellationToken);
    }
}
