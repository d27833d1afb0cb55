using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Exports projects of a space. Only the space is named here: no caller reads or sets more.
/// </summary>
[MessageContract]
public class ExportProjectCommand : ICommand<ExportProjectCommand, ExportProjectResponse>, ISpaceScoped
{
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

}
