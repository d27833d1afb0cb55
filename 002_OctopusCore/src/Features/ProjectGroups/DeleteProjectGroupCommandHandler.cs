/*
 * Deletes a project group by loading it by id and removing it from the document store, then
 * returns an empty response.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Features.ProjectGroups;

public class DeleteProjectGroupCommandHandler : IHandleCommand<DeleteProjectGroupCommand, DeleteProjectGroupResponse>
{
    private readonly IDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

    public DeleteProjectGroupCommandHandler(IDocumentStore<ProjectGroup, string> projectGroupDocumentStore)
    {
        this.projectGroupDocumentStore = projectGroupDocumentStore;
    }

    public async Task<DeleteProjectGroupResponse> Handle(DeleteProjectGroupCommand command, CancellationToken cancellationToken)
    {
        // Loads the group from the id's underlying string value so the loaded document itself can
        // be passed to Remove.
        var projectGroup = await projectGroupDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        // Passes true as the third Remove argument. The response carries no data.
        await projectGroupDocumentStore.Remove(projectGroup, cancellationToken, true);
        return new DeleteProjectGroupResponse();
    }
}
