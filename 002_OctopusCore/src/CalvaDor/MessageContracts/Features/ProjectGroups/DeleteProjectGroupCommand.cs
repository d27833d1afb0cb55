/*
 * Defines the command that deletes one project group, found by ProjectGroupId within a space. The
 * id type comes from a core model namespace rather than from the contract namespaces. The reply is
 * DeleteProjectGroupResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;

namespace CalvaDor.MessageContracts.Features.ProjectGroups;

/// <summary>
/// Deletes one project group of a space.
/// </summary>
[MessageContract]
public class DeleteProjectGroupCommand : ICommand<DeleteProjectGroupCommand, DeleteProjectGroupResponse>, ISpaceScoped
{
    protected DeleteProjectGroupCommand()
    {
    }

    public DeleteProjectGroupCommand(SpaceId spaceId, ProjectGroupId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectGroupId Id { get; set; } = default!;
}
