/*
 * Completes runbook runs on top of the generic completer. Each outcome publishes a
 * RunbookRunEventV2 through the mediator and then increments the matching success or failure
 * counter, while the auto-deploy cleanup hook does nothing.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using NodaTime;

namespace Octopus.Core.ExecutionsV2.Completion;

public class RunbookCompleter : ExecutionCompleter<RunbookRun, string>, IRunbookCompleter
{
    private readonly IMediator mediator;
    /// <summary>
    /// Holds the SuccessfulRunbookRuns and FailedRunbookRuns counters, each increased by one per
    /// completed run.
    /// </summary>
    private readonly RunbookRunMetricProducer runbookRunMetricProducer;

    public RunbookCompleter(
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IExecutionStore<RunbookRun, string> executionStore,
        IOctopusDbContextProvider dbContextProvider,
        IMediator mediator,
        RunbookRunMetricProducer runbookRunMetricProducer)
        : base(variableSetDocumentStore, executionStore, dbContextProvider)
    {
        this.mediator = mediator;
        this.runbookRunMetricProducer = runbookRunMetricProducer;
    }

    protected override async Task RaiseFailedEvent(Instant timestamp, RunbookRun deployment, CorrelationId serverTaskCorrelationId, CancellationToken cancellationToken)
    {
        await RaiseRunbookRunEvent(serverTaskCorrelationId, RunbookRunEventType.RunbookRunFailed, deployment, cancellationToken);
        // Runs only after Publish has completed, so if publishing throws, the failed-runs counter
        // is not incremented.
        runbookRunMetricProducer.FailedRunbookRuns.Add(1);
    }

    protected override async Task RaiseSucceededEvent(Instant timestamp, RunbookRun deployment, CorrelationId serverTaskCorrelationId, CancellationToken cancellationToken)
    {
        await RaiseRunbookRunEvent(serverTaskCorrelationId, RunbookRunEventType.RunbookRunSucceeded, deployment, cancellationToken);
        // As with failures, the success count rises only once the event has been published without
        // throwing.
        runbookRunMetricProducer.SuccessfulRunbookRuns.Add(1);
    }

    protected override async Task CleanupAutoDeploy(RunbookRun deployment, CancellationToken cancellationToken)
    {
        // Returns an already-completed task, so the final step of Cleanup does nothing for runbook
        // runs.
        await Task.CompletedTask;
    }

    private async Task RaiseRunbookRunEvent(CorrelationId serverTaskCorrelationId, RunbookRunEventType eventType, RunbookRun runbookRun, CancellationToken cancellationToken)
    {
        // Builds the event from the run's space, project and environment ids, the typed runbook
        // and run ids produced by ToRunbookId and ToRunbookRunId, the server task correlation id
        // and the event type; TenantId is copied from the run through the initializer.
        var eventMessage = new RunbookRunEventV2(runbookRun.SpaceId, runbookRun.ProjectId, runbookRun.RunbookId.ToRunbookId(), runbookRun.Id.ToRunbookRunId(), runbookRun.EnvironmentId, serverTaskCorrelationId, eventType)
        {
            TenantId = runbookRun.TenantId
        };
        await mediator.Publish(eventMessage, cancellationToken);

    }
}
