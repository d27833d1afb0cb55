/*
 * Keeps the project slug copied into RunbookRunHistory rows current after a project's slug
 * changes. The event arrives through the eventual in-process handler or the NServiceBus endpoint,
 * and both paths run Handle. Handle reloads the project and sets ProjectSlug on every runbook run
 * history row for that project id with one parameterised SQL update, retrying it when it throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;
using Polly;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectSlugIsChanged;

/// <summary>
/// Implementing both interfaces lets the same handler serve either way the event is delivered.
/// </summary>
[Endpoint("MessageBusEndpoint")]
public class RunbookRunHistoryIsUpdated : IEventuallyHandleEvent<ProjectSlugChangedEvent>,
    NServiceBus.IHandleMessages<ProjectSlugChangedEvent>
{
    private readonly ILogger logger;
    private readonly IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryStore;
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public RunbookRunHistoryIsUpdated(ILogger logger,
        IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryStore,
        IDocumentStore<Project, string> projectDocumentStore)
    {
        this.logger = logger;
        this.runbookRunHistoryStore = runbookRunHistoryStore;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task Handle(ProjectSlugChangedEvent e, CancellationToken cancellationToken)
    {
        // The slug written is the one on the stored project at handling time, not a value carried
        // by the event.
        var project = await projectDocumentStore.GetOrNullAsync(e.ProjectId.Value, cancellationToken);
        // When the project cannot be found, the handler only logs a warning and returns without
        // throwing.
        if (project == null)
        {
            logger.Warning("Cannot update RunbookRunHistory, Project {ProjectId} not found", e.ProjectId);
            return;
        }
            
        // The first attempt is followed by at most five retries, delayed 3, 6, 9, 12 and 15
        // seconds. Each failure is logged with the upcoming delay, and the exception from the
        // final failed retry propagates to the caller.
        await Policy.Handle<Exception>()
            .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i * 3),
                (ex, span) => { logger.Warning(ex, "Failed to update RunbookRunHistory. Trying again in {Span} seconds...", span); })
            .ExecuteAsync(async ct =>
            {
                await runbookRunHistoryStore.AsSystemRunner()
                    .GetQueryExecutor()
                    .DbContext
                    .Database
                    .ExecuteNonQueryAsync(
                        $"UPDATE [dbo].[RunbookRunHistory] SET ProjectSlug = @projectSlug WHERE ProjectId = @projectId",
                        ct,
                        new CommandParameterValues {{ "projectSlug", project.Slug }, { "projectId", e.ProjectId }});
            }, cancellationToken);
    }

    /// <summary>
    /// The NServiceBus path forwards to Handle using the message context's cancellation token.
    /// </summary>
    Task NServiceBus.IHandleMessages<ProjectSlugChangedEvent>.Handle(ProjectSlugChangedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);
}
