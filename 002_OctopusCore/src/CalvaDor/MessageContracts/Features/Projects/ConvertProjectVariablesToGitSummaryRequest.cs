using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Asks how many of a project's variables a move to Git would put in each group, changing nothing.
/// </summary>
[MessageContract]
public class ConvertProjectVariablesToGitSummaryRequest : IRequest<ConvertProjectVariablesToGitSummaryRequest, ConvertProjectVariablesToGitSummaryResponse>, ISpaceScoped
{
    protected ConvertProjectVariablesToGitSummaryRequest()
    {
    }

    public ConvertProjectVariablesToGitSummaryRequest(SpaceId spaceId, string projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public string ProjectId { get; set; } = default!;
}
