/*
 * After a project is renamed, this handler copies the project's current name into the ProjectName
 * column of the RunbookRunHistory table. It reads the project from the store, then runs one SQL
 * UPDATE over every history row with that project id, retried by a Polly policy. The name written
 * comes from the stored project at handling time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using Polly;
using Serilog;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectNameIsChanged
{
    [Endpoint("MessageBusEndpoint")]
    public class RunbookRunHistoryIsUpdated : IEventuallyHandleEvent<ProjectNameChangedEvent>
    {
        private readonly ILogger logger;
        private readonly IDocumentStore<Model.Projects.RunbookRunHistory, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId> runbookRunHistoryStore;
        private readonly IDocumentStore<Model.Projects.Project, string> projectDocumentStore;

        public RunbookRunHistoryIsUpdated(ILogger logger, IDocumentStore<Model.Projects.RunbookRunHistory, 
            CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId> runbookRunHistoryStore, 
            IDocumentStore<Model.Projects.Project, string> projectDocumentStore)
        {
            this.logger = logger;
            this.runbookRunHistoryStore = runbookRunHistoryStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task Handle(ProjectNameChangedEvent e, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetOrNullAsync(e.ProjectId.Value, cancellationToken);
            // A missing project logs a warning and ends the handler, and no history rows are
            // changed.
            if (project is null)
            {
                logger.Warning("Cannot update RunbookRunHistory, Project {ProjectId} not found", e.ProjectId);
                return;
            }

            // Allows up to five retries after the first try, waiting attempt × 3 seconds (3, 6, 9,
            // 12 and 15, so 45 seconds at most). Any exception type triggers a retry, and the
            // callback logs each failure before its wait.
            var policy = Policy.Handle<Exception>().WaitAndRetryAsync(5,
                attempt => TimeSpan.FromSeconds(attempt*3),
                (ex, span) =>
                {
                    logger.Warning(ex, "Failed to update RunbookRunHistory. Trying again in {Span} seconds...", span);
                });
            await policy.ExecuteAsync(async ct =>
            {
                // Runs as the system runner and issues raw SQL rather than loading documents, so
                // all matching rows change in one statement. Passing the values as parameters
                // keeps the name out of the SQL text.
                await runbookRunHistoryStore.AsSystemRunner()
                    .GetQueryExecutor().DbContext.Database.ExecuteNonQueryAsync(@"UPDATE [dbo].[RunbookRunHistory] SET ProjectName = @projectName WHERE ProjectId = @projectId",
                        ct,
                        new RelationalStorage.CommandParameterValues {
                            { "projectName", project.Name },
                            { "projectId", e.ProjectId }
                        });
            }, cancellationToken);
        }
    }
}
