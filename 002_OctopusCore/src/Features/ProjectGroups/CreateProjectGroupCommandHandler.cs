/*
 * Creates a project group from a create command, saves it in the document store and returns it
 * mapped to a resource. The handler first reserves an id, then settles the slug, builds the group
 * with a trimmed name and an optional description, and persists it.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectGroups;

/// <summary>
/// Handles the create command by allocating an id and slug, building the group and adding it to the
/// store.
/// </summary>
public class CreateProjectGroupCommandHandler : IHandleCommand<CreateProjectGroupCommand, CreateProjectGroupResponse>
{
    private readonly IDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
    private readonly ISlugProvider<ProjectGroup, string> slugProvider;

    public CreateProjectGroupCommandHandler(IDocumentStore<ProjectGroup, string> projectGroupDocumentStore, ISlugProvider<ProjectGroup, string> slugProvider)
    {
        this.projectGroupDocumentStore = projectGroupDocumentStore;
        this.slugProvider = slugProvider;
    }

    public async Task<CreateProjectGroupResponse> Handle(CreateProjectGroupCommand command, CancellationToken cancellationToken)
    {
        var id = await projectGroupDocumentStore.AllocateId(cancellationToken);
        // If the caller gives no slug (null or empty), one is derived from the untrimmed name,
        // scoped to the command's space. A slug the caller supplies is used exactly as given.
        var slug = string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<ProjectGroup>(command.SpaceId), cancellationToken) : command.Slug;
        var projectGroup = new ProjectGroup(id, command.SpaceId, command.Name.Trim(), slug);
        // A description is only set when one is sent. Before it is stored it goes through
        // TrimAndVerifyLengthLessThan with a limit of 10240.
        if (command.Description != null)
            projectGroup.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10240));

        await projectGroupDocumentStore.Add(projectGroup, cancellationToken);
        return new CreateProjectGroupResponse(projectGroup.ToProjectGroupResource());
    }
}
