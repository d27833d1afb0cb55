/*
 * Names the project whose logo changes and carries the uploaded file, which may be null; the reply
 * type is ModifyProjectLogoResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Uploads a project's logo; with no file the stored logo is removed.
/// </summary>
[MessageContract]
public class ModifyProjectLogoCommand : ICommand<ModifyProjectLogoCommand, ModifyProjectLogoResponse>, ISpaceScoped
{
    protected ModifyProjectLogoCommand()
    {
    }

    public ModifyProjectLogoCommand(SpaceId spaceId, ProjectId projectId, FileUploadRequest? file)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        File = file;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    /// The constructor accepts null here as well, so a command without a file is a valid one.
    /// </summary>
    [Optional]
    public FileUploadRequest? File { get; set; }
}
