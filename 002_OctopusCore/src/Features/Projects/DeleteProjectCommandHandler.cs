/*
 * Deletes a project: the handler loads it by the command's project id, removes it through the
 * project document store, then publishes a project-deleted domain event that carries the loaded
 * project and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class DeleteProjectCommandHandler : IHandleCommand<DeleteProjectCommand, DeleteProjectResponse>
{
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDomainEventBroker domainEventBroker;

    public DeleteProjectCommandHandler(
        IDocumentStore<Project, string> projectDocumentStore,
        IDomainEventBroker domainEventBroker
    )
    {
        this.projectDocumentStore = projectDocumentStore;
        this.domainEventBroker = domainEventBroker;
    }

    public async Task<DeleteProjectResponse> Handle(
        DeleteProjectCommand command,
        CancellationToken cancellationToken
    )
    {
        // The project is loaded first because both the remove call and the domain event need the
        // full entity, not just its id.
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

        await projectDocumentStore.Remove(project, cancellationToken, true);

        // Publishing comes after removal, so if Remove throws, no deleted event is raised.
        await domainEventBroker.Publish(new ProjectDeletedDomainEvent(project), cancellationToken);

        return new DeleteProjectResponse();
    }
}
