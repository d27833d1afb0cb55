/*
 * Runbook version of FROZEN_ExecutionCompleter. The success and failure hooks publish a
 * RunbookRunEventV2 through the mediator and then add one to the matching metric counter. Because
 * the counter is incremented after the publish completes, a failed publish leaves the counter
 * unchanged. Auto-deploy cleanup does nothing for runbook runs.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.ExecutionsV2.Completion;

/// <summary>
/// Uses a primary constructor; the first three arguments go straight to the base completer, and the
/// mediator and metric producer are captured for the hooks.
/// </summary>
public class FROZEN_RunbookCompleter(
    IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
    IExecutionStore<RunbookRun, string> executionStore,
    IOctopusDbContextProvider dbContextProvider,
    IMediator mediator,
    RunbookRunMetricProducer runbookRunMetricProducer)
    : FROZEN_ExecutionCompleter<RunbookRun, string>(variableSetDocumentStore, executionStore, dbContextProvider)
{
    protected override async Task RaiseFailedEvent(Instant timestamp, RunbookRun deployment, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await RaiseRunbookRunEvent(taskLog, RunbookRunEventType.RunbookRunFailed, deployment, cancellationToken);
        runbookRunMetricProducer.FailedRunbookRuns.Add(1);
    }

    protected override async Task RaiseSucceededEvent(Instant timestamp, RunbookRun deployment, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await RaiseRunbookRunEvent(taskLog, RunbookRunEventType.RunbookRunSucceeded, deployment, cancellationToken);
        runbookRunMetricProducer.SuccessfulRunbookRuns.Add(1);
    }
        
    /// <summary>
    /// Runbook runs have no auto-deploy overrides to remove, so this completes immediately.
    /// </summary>
    protected override async Task CleanupAutoDeploy(RunbookRun deployment, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
    
    private async Task RaiseRunbookRunEvent(ITaskLog taskLog, RunbookRunEventType eventType, RunbookRun runbookRun, CancellationToken cancellationToken)
    {
        // String ids from the run are converted to typed RunbookId and RunbookRunId values, and
        // the correlation id comes from the task log.
        var runbookRunEvent = new RunbookRunEventV2(
            runbookRun.SpaceId,
            runbookRun.ProjectId,
            runbookRun.RunbookId.ToRunbookId(),
            runbookRun.Id.ToRunbookRunId(),
            runbookRun.EnvironmentId,
            taskLog.CorrelationId.ToCorrelationId(),
            eventType)
        {
            TenantId = runbookRun.TenantId
        };
        await mediator.Publish(runbookRunEvent, cancellationToken);
    }

}
