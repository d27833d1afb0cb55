/*
 * Returns the project resource after modification, set through the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project as it now stands.
/// </summary>
[MessageContract]
public class ModifyProjectResponse
{
    protected ModifyProjectResponse()
    {
    }

    public ModifyProjectResponse(ProjectResource projectResource)
    {
        ProjectResource = projectResource;
    }

    /// <summary>
    /// Null until set; [Required] flags a reply built without it.
    /// </summary>
    [Required]
    public ProjectResource ProjectResource { get; set; } = default!;
}
