/*
 * Keeps the project name copied into DeploymentHistory rows current after a project is renamed.
 * Handle can be reached through the in-process eventual handler or through the NServiceBus
 * endpoint. It reloads the project, then sets ProjectName on every history row with that project
 * id using one parameterised SQL update, and retries that update if it fails.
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
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;
using Polly;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectNameIsChanged;

/// <summary>
/// The class implements both handler interfaces, so the same logic runs whichever dispatch path
/// delivers the event.
/// </summary>
[Endpoint("MessageBusEndpoint")]
public class DeploymentHistoryIsUpdated : IEventuallyHandleEvent<ProjectNameChangedEvent>,
    NServiceBus.IHandleMessages<ProjectNameChangedEvent>
{
    private readonly ILogger logger;
    private readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;
    private readonly IDocumentStore<Project, string> projectDocumentStore;

    public DeploymentHistoryIsUpdated(ILogger logger,
        IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore,
        IDocumentStore<Project, string> projectDocumentStore)
    {
        this.logger = logger;
        this.deploymentHistoryStore = deploymentHistoryStore;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task Handle(ProjectNameChangedEvent e, CancellationToken cancellationToken)
    {
        // The name comes from the stored project rather than the event, so the rows receive
        // whatever name the project has when this handler runs.
        var project = await projectDocumentStore.GetOrNullAsync(e.ProjectId.Value, cancellationToken);
        // If the project is missing, a warning is logged and Handle returns normally without
        // touching any rows.
        if (project == null)
        {
            logger.Warning("Cannot update DeploymentHistory, Project {ProjectId} not found", e.ProjectId);
            return;
        }
            
        // Polly allows up to five retries after the first attempt and waits retry number times
        // three seconds before each one: 3, 6, 9, 12 and 15 s, 45 s in all. If the last retry also
        // fails, the exception propagates out of Handle.
        await Policy.Handle<Exception>()
            .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i * 3),
                (ex, span) => { logger.Warning(ex, "Failed to update DeploymentHistory. Trying again in {Span} seconds...", span); })
            .ExecuteAsync(async ct =>
            {
                await deploymentHistoryStore.AsSystemRunner()
                    .GetQueryExecutor()
                    .DbContext
                    .Database
                    .ExecuteNonQueryAsync(
                        $"UPDATE [dbo].[DeploymentHistory] SET ProjectName = @projectName WHERE ProjectId = @projectId",
                        ct,
                        new CommandParameterValues {{ "projectName", project.Name }, { "projectId", e.ProjectId }});
            }, cancellationToken);
    }

    /// <summary>
    /// NServiceBus delivers the message here, and it is forwarded to Handle with the message
    /// context's cancellation token.
    /// </summary>
    Task NServiceBus.IHandleMessages<ProjectNameChangedEvent>.Handle(ProjectNameChangedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);
}
