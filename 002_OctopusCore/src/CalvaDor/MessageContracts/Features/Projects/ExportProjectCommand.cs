using System.ComponentModel.DataAnnotations;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Exports projects of a space: the same projects and password the ExportProjects task takes.
/// </summary>
[MessageContract]
public class ExportProjectCommand : ICommand<ExportProjectCommand, ExportProjectResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId[] ProjectIds { get; set; } = [];

    /// <summary>Protects the exported file.</summary>
    [Required]
    public SensitiveString Password { get; set; } = null!;
}
