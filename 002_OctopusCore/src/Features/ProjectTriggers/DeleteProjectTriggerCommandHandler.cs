/*
 * Deletes a project trigger by loading it with the underlying value of the command's id, removing
 * that loaded document from the store, and returning an empty response.
 */
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTriggers;

public class DeleteProjectTriggerCommandHandler :
    IHandleCommand<DeleteProjectTriggerCommand, DeleteProjectTriggerResponse>
{
    readonly IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;

    public DeleteProjectTriggerCommandHandler(IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore)
    {
        this.projectTriggerDocumentStore = projectTriggerDocumentStore;
    }
    public async Task<DeleteProjectTriggerResponse> Handle(DeleteProjectTriggerCommand command, CancellationToken cancellationToken)
    {
        // Remove takes the document rather than an id, so the trigger has to be fetched first.
        var projectTrigger = await projectTriggerDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        await projectTriggerDocumentStore.Remove(projectTrigger, cancellationToken, true);

        return new DeleteProjectTriggerResponse();
    }
}
