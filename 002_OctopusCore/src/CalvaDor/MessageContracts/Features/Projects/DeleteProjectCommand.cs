/*
 * Names the project to delete and the space it lives in; the generic arguments tie this command to
 * DeleteProjectResponse as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Deletes a project.
/// </summary>
[MessageContract]
public class DeleteProjectCommand : ICommand<DeleteProjectCommand, DeleteProjectResponse>, ISpaceScoped
{
    protected DeleteProjectCommand()
    {
    }

    public DeleteProjectCommand(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    /// <summary>
    /// Both ids start null and are filled only by the public constructor or a setter.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;
}
