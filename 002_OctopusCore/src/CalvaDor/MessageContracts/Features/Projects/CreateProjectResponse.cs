/*
 * Hands the newly created project back to whoever asked for it, as a single required property.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The project that was created.
/// </summary>
[MessageContract]
public class CreateProjectResponse
{
    /// <summary>
    /// Outside code must use the constructor that supplies the project.
    /// </summary>
    protected CreateProjectResponse()
    {
    }

    public CreateProjectResponse(ProjectResource project)
    {
        Project = project;
    }

    [Required]
    public ProjectResource Project { get; set; } = default!;
}
