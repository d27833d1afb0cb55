/*
 * Command asking for a preview of a project import from a given source within one space, with a
 * password supplied as a sensitive value.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class GetProjectsImportPreviewCommand : ICommand<GetProjectsImportPreviewCommand, GetProjectsImportPreviewResponse>, ISpaceScoped
{
    protected GetProjectsImportPreviewCommand()
    {
    }

    public GetProjectsImportPreviewCommand(SpaceId spaceId, ProjectImportSource importSource, SensitiveValue password)
    {
        SpaceId = spaceId;
        ImportSource = importSource;
        Password = password;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// The import source used to initialise the preview
    /// </summary>
    [Required(ErrorMessage = "The request data was not a valid structure")]
    public ProjectImportSource ImportSource { get; set; } = null!;
    
    /// <summary>
    /// When the password is null, validation reports this message instead of the default Required
    /// text; ImportSource above works the same way with its own message.
    /// </summary>
    [Required(ErrorMessage = "Please specify a valid password")]
    public SensitiveValue Password { get; set; } = null!;
}
